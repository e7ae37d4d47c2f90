// Stand-in for SQL Server's in-process data access (System.Data.SqlClient), used by the net10.0 build
// only: SQL Server does not run here. Stored procedures are handed on to PostgreSQL through Npgsql;
// the one T-SQL select that SOLVARIAManager.GetConnection sends is evaluated here. The environment
// variable SOLVARIA_POSTGRES holds the Npgsql connection string of the stand-in database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.SqlClient
{
	public class SqlConnection : IDisposable
	{
		internal NpgsqlConnection connection;
		internal NpgsqlConnectionStringBuilder settings;

		/// <summary>
		/// "context connection=true" opens a session on the stand-in database; "Server=S;database=D"
		/// opens one on host S and database D.
		/// </summary>
		public SqlConnection(String ConnectionString)
		{
			settings = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("SOLVARIA_POSTGRES") ?? "Host=localhost;Username=postgres;Database=postgres");
			DbConnectionStringBuilder given = new DbConnectionStringBuilder();
			given.ConnectionString = ConnectionString;
			if(given.ContainsKey("Server"))
			{
				settings.Host = (String)given["Server"];
				settings.Database = (String)given["database"];
			}
			connection = new NpgsqlConnection(settings.ConnectionString);
		}

		public ConnectionState State
		{
			get { return connection.State; }
		}

		public void Open()
		{
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
		}

		public void Dispose()
		{
			connection.Dispose();
		}
	}

	public class SqlParameter
	{
		public ParameterDirection Direction = ParameterDirection.Input;
		public DbType DbType;
		public int Size;
		public String ParameterName;
		public Object Value;
	}

	public class SqlParameterCollection : List<SqlParameter>
	{
		public new SqlParameter Add(SqlParameter Parameter)
		{
			base.Add(Parameter);
			return Parameter;
		}

		public SqlParameter AddWithValue(String ParameterName, Object Value)
		{
			SqlParameter parameter = new SqlParameter();
			parameter.ParameterName = ParameterName;
			parameter.Value = Value;
			return Add(parameter);
		}
	}

	public class SqlCommand
	{
		public String CommandText;
		public SqlConnection Connection;
		public CommandType CommandType = CommandType.Text;
		public SqlParameterCollection Parameters = new SqlParameterCollection();

		public SqlCommand(String CommandText, SqlConnection Connection)
		{
			this.CommandText = CommandText;
			this.Connection = Connection;
		}

		// Values are read when the command runs, so there is nothing to prepare.
		public void Prepare()
		{
		}

		public int ExecuteNonQuery()
		{
			using(NpgsqlCommand command = new NpgsqlCommand(CommandText, Connection.connection))
			{
				command.CommandType = CommandType;
				foreach(SqlParameter parameter in Parameters)
				{
					// Npgsql takes no SqlTypes: their plain value, or DBNull where they are null.
					Object value = parameter.Value;
					if(value is INullable)
						value = ((INullable)value).IsNull ? DBNull.Value : value.GetType().GetProperty("Value").GetValue(value);
					NpgsqlParameter npgsqlParameter = new NpgsqlParameter(parameter.ParameterName, value ?? DBNull.Value);
					npgsqlParameter.Direction = parameter.Direction;
					command.Parameters.Add(npgsqlParameter);
				}
				int rows = command.ExecuteNonQuery();
				for(int i = 0; i < Parameters.Count; i++)
				{
					if(Parameters[i].Direction == ParameterDirection.Input)
						continue;
					// Like SqlClient, a string longer than the parameter's size comes back cut.
					Object value = command.Parameters[i].Value;
					if(value is String && Parameters[i].Size > 0 && ((String)value).Length > Parameters[i].Size)
						value = ((String)value).Substring(0, Parameters[i].Size);
					Parameters[i].Value = value;
				}
				return rows;
			}
		}

		/// <summary>
		/// Evaluates a T-SQL select of terms joined by +: quoted literals, @@SERVERNAME and Db_Name().
		/// </summary>
		public Object ExecuteScalar()
		{
			String result = "";
			foreach(Match term in Regex.Matches(CommandText, @"'((?:[^']|'')*)'|@@SERVERNAME|Db_Name\(\)", RegexOptions.IgnoreCase))
			{
				if(term.Groups[1].Success)
					result += term.Groups[1].Value.Replace("''", "'");
				else if(term.Value.StartsWith("@@"))
					result += Connection.settings.Host;
				else
					result += Connection.settings.Database;
			}
			return result;
		}
	}
}
