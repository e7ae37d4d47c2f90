/*
 * Checks DMSQLPROC against PostgreSQL procedures that each test first creates through the
 * SqlClient classes, then calls by name through a chained handle: New or NEW, an optional
 * InContext, With...Parameter calls and one Exec... call that returns a SqlTypes value. The tests
 * cover typed round trips, strings cut at a size, null results, the context settings a procedure
 * reads, session reuse and handles that run only once. Procedures are created with CREATE OR
 * REPLACE, so tests that share a procedure name must give it the same definition.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using SOLVARIA;
using Xunit;

namespace SOLVARIA.Tests
{
	public class DMSQLPROCTests
	{
		// Creates a target procedure in the stand-in database, as a T-SQL batch would.
		static void Procedure(String name, String parameters, String body)
		{
			using(SqlConnection connection = new SqlConnection("context connection=true"))
			{
				connection.Open();
				// The parameter list and body are pasted into the text without escaping, so
				// callers quote PostgreSQL identifiers themselves. The body is a single SELECT
				// whose value fills the OUT parameter "Result".
				new SqlCommand("CREATE OR REPLACE PROCEDURE " + name + "(" + parameters + ") LANGUAGE sql AS $$ SELECT " + body + " $$", connection).ExecuteNonQuery();
			}
		}

		[Fact]
		public void ExecStringReturnsWhatTheProcedureComputed()
		{
			Procedure("test_greet", @"""Name"" text, OUT ""Result"" text", @"'Hello, ' || ""Name""");
			Assert.Equal("Hello, Ann", DMSQLPROC.New("test_greet", 0).WithStringParameter("@Name", "Ann").ExecString().Value);
			Assert.Equal("Hello, Bob", DMSQLPROC.NEW("test_greet", 0).WithStringParameter("@Name", "Bob").ExecString().Value);
		}

		[Fact]
		public void TypedParametersAndResults()
		{
			String[][] procedures = {
				new[] { "integer", @"""Value"" + 7" }, new[] { "bigint", @"""Value"" * 2" }, new[] { "smallint", @"""Value"" + 5" },
				new[] { "numeric", @"""Value"" * 3" }, new[] { "float8", @"""Value"" / 4" }, new[] { "timestamp", @"""Value"" + interval '1 day 30 minutes'" },
				new[] { "bytea", @"""Value"" || '\xff'::bytea" }, new[] { "text", @"upper(""Value"")" } };
			foreach(String[] procedure in procedures)
				Procedure("test_" + procedure[0], @"""Value"" " + procedure[0] + @", OUT ""Result"" " + procedure[0], procedure[1]);
			// 2147483640 + 7 gives 2147483647, the largest int value, so the result must come back
			// without overflowing.
			Assert.Equal(2147483647, DMSQLPROC.New("test_integer", 0).WithIntegerParameter("@Value", 2147483640).ExecInteger().Value);
			// 4000000000 is beyond int's range, and doubling it gives 8000000000, so both 64-bit
			// paths must keep the full width.
			Assert.Equal(8000000000L, DMSQLPROC.New("test_bigint", 0).WithInt64Parameter("@Value", 4000000000L).ExecInt64().Value);
			Assert.Equal(8000000000L, DMSQLPROC.New("test_bigint", 0).WithBigintParameter("@Value", 4000000000L).ExecBigint().Value);
			// 250 + 5 gives 255, the largest tinyint value.
			Assert.Equal((short)255, DMSQLPROC.New("test_smallint", 0).WithTinyintParameter("@Value", 250).ExecTinyint().Value);
			Assert.Equal(3.75m, DMSQLPROC.New("test_numeric", 0).WithDecimalParameter("@Value", 1.25m).ExecDecimal().Value);
			Assert.Equal(0.125, DMSQLPROC.New("test_float8", 0).WithFloatParameter("@Value", 0.5).ExecFloat().Value);
			// Adding one day and thirty minutes to a noon timestamp on a month's last day moves it
			// into the next month at 12:30.
			Assert.Equal(new DateTime(2026, 3, 1, 12, 30, 0), DMSQLPROC.New("test_timestamp", 0).WithDateTimeParameter("@Value", new DateTime(2026, 2, 28, 12, 0, 0)).ExecDateTime().Value);
			// The procedure appends one 0xff byte, so two bytes go in and three come back.
			Assert.Equal(new byte[] { 1, 2, 255 }, DMSQLPROC.New("test_bytea", 0).WithBlobParameter("@Value", new SqlBytes(new byte[] { 1, 2 })).ExecBlob().Value);
			Assert.Equal("AB", new String(DMSQLPROC.New("test_text", 0).WithClobParameter("@Value", new SqlChars("ab")).ExecClob().Value));
			Assert.Equal("CD", DMSQLPROC.New("test_text", 0).WithExternalDataParameter("@Value", "cd").ExecExternalData().Value);
		}

		[Fact]
		public void StringResultsAreCutAtTheirSizes()
		{
			Procedure("test_repeat", @"""Count"" integer, OUT ""Result"" text", @"repeat('x', ""Count"")");
			// 9000 characters come back as 8000, the length the string result is expected to be
			// cut to. The clob call below keeps all 9000.
			Assert.Equal(8000, DMSQLPROC.New("test_repeat", 0).WithIntegerParameter("@Count", 9000).ExecString().Value.Length);
			// 100 characters are cut to CExternalDataIDLength.
			Assert.Equal(SOLVARIAConstants.CExternalDataIDLength, DMSQLPROC.New("test_repeat", 0).WithIntegerParameter("@Count", 100).ExecExternalData().Value.Length);
			Assert.Equal(9000, new String(DMSQLPROC.New("test_repeat", 0).WithIntegerParameter("@Count", 9000).ExecClob().Value).Length);
		}

		[Fact]
		public void NullResultComesBackAsTheTypesNull()
		{
			Procedure("test_echo", @"""Value"" text, OUT ""Result"" text", @"""Value""");
			// Builds a fresh handle for every assert, because a handle cannot run a second time
			// after its first Exec call.
			Func<DMSQLPROC> call = () => DMSQLPROC.New("test_echo", 0).WithStringParameter("@Value", SqlString.Null);
			Assert.True(call().ExecString().IsNull);
			Assert.True(call().ExecExternalData().IsNull);
			Assert.True(call().ExecInteger().IsNull);
			Assert.True(call().ExecInt64().IsNull);
			Assert.True(call().ExecBigint().IsNull);
			Assert.True(call().ExecTinyint().IsNull);
			Assert.True(call().ExecDecimal().IsNull);
			Assert.True(call().ExecFloat().IsNull);
			Assert.True(call().ExecDateTime().IsNull);
			Assert.True(call().ExecBlob().IsNull);
			Assert.True(call().ExecClob().IsNull);
		}

		[Fact]
		public void ProcedureSeesTheContext()
		{
			Procedure("test_context", @"OUT ""Result"" text", @"concat_ws('|', current_setting('context.AuthName', true), current_setting('context.Session', true),
				current_setting('context.Language', true), current_setting('context.IPAddress', true), current_setting('context.UserAgent', true),
				current_setting('context.ConnectionInfo', true), current_setting('context.ProfileParent', true))");
			// concat_ws drops NULL arguments, so the empty field between ua and parent means a
			// null ConnectionInfo is expected to reach the procedure as an empty setting, not as
			// NULL.
			Assert.Equal("ann|s1|en|127.0.0.1|ua||parent", DMSQLPROC.New("test_context", 0).InContext("ann", "s1", "en", "127.0.0.1", "ua", SqlString.Null, "parent").ExecString().Value);
		}

		[Fact]
		public void SharedConnectionKeepsOneSession()
		{
			Procedure("test_backend", @"OUT ""Result"" integer", "pg_backend_pid()");
			// pg_backend_pid identifies the server session. Equal results show that mode 1 reuses
			// one session, and a different result shows that mode 0 does not use it.
			SqlInt32 first = DMSQLPROC.New("test_backend", 1).ExecInteger();
			Assert.Equal(first, DMSQLPROC.New("test_backend", 1).ExecInteger());
			Assert.NotEqual(first, DMSQLPROC.New("test_backend", 0).ExecInteger());
		}

		[Fact]
		public void HandleRunsOnce()
		{
			Procedure("test_greet", @"""Name"" text, OUT ""Result"" text", @"'Hello, ' || ""Name""");
			DMSQLPROC handle = DMSQLPROC.New("test_greet", 0).WithStringParameter("@Name", "Ann");
			handle.ExecString();
			Assert.Equal("No stored proc call found.", Assert.Throws<Exception>(() => handle.ExecString()).Message);
			Assert.Equal("No stored proc call found.", Assert.Throws<Exception>(() => DMSQLPROC.Null.ExecInteger()).Message);
			// A call whose procedure fails is released too.
			handle = DMSQLPROC.New("test_missing", 0);
			// The first error comes from the database, not from the handle lookup. The repeat that
			// follows shows the handle was released anyway.
			Assert.NotEqual("No stored proc call found.", Assert.ThrowsAny<Exception>(() => handle.ExecString()).Message);
			Assert.Equal("No stored proc call found.", Assert.Throws<Exception>(() => handle.ExecString()).Message);
			// Parse and ToString on Null are both expected to throw a plain Exception instead of
			// returning a value.
			Assert.Throws<Exception>(() => DMSQLPROC.Parse("1"));
			Assert.Throws<Exception>(() => DMSQLPROC.Null.ToString());
		}

		[Fact]
		public void GetVersionReturnsTheAssemblysVersion()
		{
			// The version is expected to match the one in the assembly's own name.
			Assert.Equal(typeof(DMSQLPROC).Assembly.GetName().Version.ToString(), DMSQLPROC.GetVersion().Value);
		}
	}
}
