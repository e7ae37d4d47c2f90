using System;
using System.Data.SqlClient;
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
				new SqlCommand("CREATE OR REPLACE PROCEDURE " + name + "(" + parameters + ") LANGUAGE sql AS $$ SELECT " + body + " $$", connection).ExecuteNonQuery();
			}
		}

		[Fact]
		public void ExecStringReturnsWhatTheProcedureComputed()
		{
			Procedure("test_greet", @"""Name"" text, OUT ""Result"" text", @"'Hello, ' || ""Name""");
			Assert.Equal("Hello, Ann", DMSQLPROC.New("test_greet", 0).WithStringParameter("@Name", "Ann").ExecString().Value);
		}
	}
}
