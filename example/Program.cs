using System;
using System.Data.SqlClient;
using SOLVARIA;

namespace SOLVARIA.Example
{
	/// <summary>
	/// Does SQL Server's part for a T-SQL batch: creates the procedure greet in the stand-in database,
	/// then calls it through DMSQLPROC with the name given, on a context connection and on the shared
	/// connection, and prints each result and the assembly's version.
	/// </summary>
	class Program
	{
		static void Main(String[] args)
		{
			using(SqlConnection connection = new SqlConnection("context connection=true"))
			{
				connection.Open();
				new SqlCommand(@"CREATE OR REPLACE PROCEDURE greet(""Name"" text, OUT ""Result"" text) LANGUAGE sql AS $$
					SELECT 'Hello, ' || ""Name"" || ', from ' || current_setting('context.AuthName', true)
						|| ' (language ' || current_setting('context.Language', true) || ')' $$", connection).ExecuteNonQuery();
			}
			Console.WriteLine("context connection: " + DMSQLPROC.New("greet", 0).InContext("admin", "s1", "en", "127.0.0.1", "example", null, null).WithStringParameter("@Name", args[0]).ExecString());
			Console.WriteLine("shared connection:  " + DMSQLPROC.New("greet", 1).InContext("admin", "s2", "fr", "127.0.0.1", "example", null, null).WithStringParameter("@Name", args[0]).ExecString());
			Console.WriteLine("version: " + DMSQLPROC.GetVersion());
		}
	}
}
