#!/bin/bash
# Starts PostgreSQL for the SQL Server stand-in on 127.0.0.1:5432, unless one already answers there,
# and creates SYS$SET_CONTEXT, which keeps each context value in the session.
set -e
ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1 || { apt-get update && apt-get install -y postgresql; }
PATH=$PATH:$(echo /usr/lib/postgresql/*/bin | tr ' ' ':')
if ! pg_isready -q -h 127.0.0.1 -p 5432; then
	data=$(mktemp -d)
	chown postgres "$data"
	su postgres -c "initdb -A trust -U postgres -D $data" >/dev/null
	su postgres -c "pg_ctl -w -D $data -l $data/log -o '-c listen_addresses=127.0.0.1 -c unix_socket_directories=$data' start" >/dev/null
fi
psql -q -h 127.0.0.1 -U postgres -d postgres -v ON_ERROR_STOP=1 <<'SQL'
CREATE OR REPLACE PROCEDURE SYS$SET_CONTEXT("Name" varchar, "Value" varchar)
LANGUAGE sql AS $$ SELECT set_config('context.' || "Name", coalesce("Value", ''), false) $$;
SQL
