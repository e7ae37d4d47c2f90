/*
 * Lets T-SQL code build up a stored procedure call step by step and then run it, using a
 * user-defined type that carries only a numeric id. DMSQLPROC.New registers a SqlProcCall in
 * SOLVARIAManager's static dictionary under a fresh id. The With...Parameter and InContext methods
 * look that entry up by id and add to it, each returning the same value so calls can be chained.
 * One Exec... method then runs the procedure through InternalExecute, reads the "@Result" output
 * parameter into the requested SQL type, and removes the entry in a finally block. Calls must go
 * New, then setup, then exactly one Exec.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace SOLVARIA
{
	/// <summary>
	/// Manager class mapping between named stored procedures calls and their future execution
	/// </summary>
	class SOLVARIAManager 
	{
		/// <summary>
		/// Pending calls keyed by id. This dictionary is also the lock object that guards ids and
		/// the lazily created shared Connection.
		/// </summary>
		static readonly Dictionary<Int64, SqlProcCall> procCalls = new Dictionary<Int64, SqlProcCall>();
		/// <summary>
		/// The single shared connection, created on first use by GetConnection and never closed
		/// here; calls made with a non-zero ShareConnection flag run on it.
		/// </summary>
		static SqlConnection Connection = null;
		/// <summary>
		/// Last id handed out. It starts at 0 and is incremented before use, so the first call gets
		/// id 1.
		/// </summary>
		static Int64 ids = 0;
		
		/// <summary>
		/// Builds the shared connection once. The in-process context connection is used only to
		/// read the current server and database name. A new connection to that same server and
		/// database, with integrated security, is then opened and cached. Later callers get the
		/// cached object back.
		/// </summary>
		public static SqlConnection GetConnection()
		{
			lock(procCalls)
			{
				if(Connection == null)
				{
					String connstr = "";
					using(SqlConnection tmpconn = new SqlConnection("context connection=true"))
					{
						tmpconn.Open();
						// The query yields a fragment such as "Server=X;database=Y", which is
						// appended to the integrated-security prefix on the next lines.
						SqlCommand command = new SqlCommand("select 'Server=' + @@SERVERNAME + ';database=' + Db_Name()", tmpconn);
						connstr = command.ExecuteScalar().ToString();
						tmpconn.Close();
					}
					
					Connection = new SqlConnection("integrated security=true;" + connstr);
					Connection.Open();
				}
				return Connection;
			}
		}
		
		// stored procedure calls management
		public static Int64 NewSqlProcCall(String StoredProcName, int ShareConnection)
		{
			Int64 id;
			
			lock(procCalls)
			{
			    // The increment and the Add happen under one lock, so two concurrent New calls
			    // cannot get the same id or collide in Add.
			    ids++;
				procCalls.Add(ids, new SqlProcCall(ids, StoredProcName, ShareConnection));
				id = ids;
			}
			
			return id;
		}

		/// <summary>
		/// Throws when the id is not registered. That happens for a value that was already executed
		/// (its entry was released) and for DMSQLPROC.Null, whose id of 0 is never issued.
		/// </summary>
		public static SqlProcCall FindSqlProcCall(Int64 id)
		{
			SqlProcCall proc;
			
			lock(procCalls)
			{
				if(procCalls.TryGetValue(id, out proc))
					return proc;
				else
					throw new Exception("No stored proc call found.");
			}
		}
		
		/// <summary>
		/// Removing an id that is absent does nothing, so releasing twice does not throw.
		/// </summary>
		public static void ReleaseSqlProcCall(Int64 id)
		{
			lock(procCalls)
			{
				procCalls.Remove(id);
			}
		}
	}


	/// <summary>
	/// A user-defined type that only carries the id of a pending call held in SOLVARIAManager. The
	/// procedure name, parameters and context live in memory on the server side, not in this value.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	[Serializable]
  	[SqlUserDefinedType(Format.Native, IsByteOrdered=true)]
	public struct DMSQLPROC : INullable  
	{
		/// <summary>
		/// The only state this value holds. Native format serializes just this Int64, so the value
		/// refers to server memory only as long as the matching dictionary entry exists.
		/// </summary>
		private Int64 id;

		/// <summary>
		/// Always reports not null, including for the value returned by Null.
		/// </summary>
		public bool IsNull
		{
		    get
		    {
			    return false;
		    }
		}

		/// <summary>
		/// Returns a default value with id 0. No entry is registered under 0, so every setup or
		/// Exec call on it throws from FindSqlProcCall.
		/// </summary>
		public static DMSQLPROC Null
		{
		    get
		    {
				return new DMSQLPROC();
		    }
		}

		/// <summary>
		/// Text cannot stand for a registered in-memory call, so parsing always throws.
		/// </summary>
		public static DMSQLPROC Parse(SqlString value)
		{
			throw new Exception("DMSQLPROC cannot be parsed.");
		}
		
		/// <summary>
		/// Always throws; the value has no text form.
		/// </summary>
		public override string ToString()
		{
			throw new Exception("DMSQLPROC cannot be stringified.");
		}

		/// <summary>
		/// Registers a new pending call and returns a value that wraps its id. The ShareConnection
		/// flag is stored as given and is read only when the call executes.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
	    public static DMSQLPROC New(string StoredProcName, int ShareConnection)
	    {
			DMSQLPROC p = new DMSQLPROC();
			p.id = SOLVARIAManager.NewSqlProcCall(StoredProcName, ShareConnection);
			return p;
	    }
		
		/// <summary>
		/// Upper-case alias that forwards to New with the same arguments.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
	    public static DMSQLPROC NEW(string StoredProcName, int ShareConnection)
	    {
			return New(StoredProcName, ShareConnection);
	    }

		/// <summary>
		/// Stores context values on the pending call. They are sent through SYS$SET_CONTEXT before
		/// the procedure runs. Calling this again overwrites the earlier values.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC InContext(string UserName, SqlString Session, SqlString Language, SqlString IPAddress, SqlString UserAgent, SqlString ConnectionInfo, SqlString ProfileParent)
		{
		    SOLVARIAManager.FindSqlProcCall(id).SetContext(UserName, Session, Language, IPAddress, UserAgent, ConnectionInfo, ProfileParent);
			return this;
		}
		
		// return itself to allow chaining of procedure parameters setup 
		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithStringParameter(String ParameterName, SqlString Value)
		{
			// The parameter name is passed to the command exactly as given, so it must match the
			// procedure's parameter name. Adding the same name twice makes the dictionary Add
			// throw.
			SOLVARIAManager.FindSqlProcCall(id).AddStringParam(ParameterName, Value);            
			return this;
		}

		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithExternalDataParameter(String ParameterName, SqlString Value)
		{
			// Stored exactly like a string parameter. Only the result side of external data uses a
			// different size.
			SOLVARIAManager.FindSqlProcCall(id).AddExternalDataParam(ParameterName, Value);            
			return this;
		}

		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithIntegerParameter(String ParameterName, SqlInt32 Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddIntegerParam(ParameterName, Value);            
			return this;
		}

		/// <summary>
		/// Goes through the same AddBigintParam path as WithBigintParameter.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithInt64Parameter(String ParameterName, SqlInt64 Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddBigintParam(ParameterName, Value);            
			return this;
		}

		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithBigintParameter(String ParameterName, SqlInt64 Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddBigintParam(ParameterName, Value);            
			return this;
		}

		/// <summary>
		/// Takes a SqlInt16, which is passed to the command unchanged.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithTinyintParameter(String ParameterName, SqlInt16 Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddTinyintParam(ParameterName, Value);            
			return this;
		}
		
		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithDecimalParameter(String ParameterName, SqlDecimal Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddDecimalParam(ParameterName, Value);            
			return this;
		}

		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithFloatParameter(String ParameterName, SqlDouble Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddFloatParam(ParameterName, Value);            
			return this;
		}

		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithDateTimeParameter(String ParameterName, SqlDateTime Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddDateTimeParam(ParameterName, Value);            
			return this;
		}

		/// <summary>
		/// The SqlBytes value is turned into a SqlBinary when it is stored, so its content is read
		/// at this point, before execution.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithBlobParameter(String ParameterName, [SqlFacet(MaxSize=-1)]SqlBytes Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddBlobParam(ParameterName, Value);            
			return this;
		}

		[SqlMethod(DataAccess=DataAccessKind.None,SystemDataAccess=SystemDataAccessKind.None)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public DMSQLPROC WithClobParameter(String ParameterName, [SqlFacet(MaxSize=-1)]SqlChars Value)
		{
			SOLVARIAManager.FindSqlProcCall(id).AddClobParam(ParameterName, Value);            
			return this;
		}
		
		// now... the actual stored procedure execution
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		[return: SqlFacet(MaxSize=-1)]
		public SqlString ExecString()
		{
			// The finally block releases the entry whether the procedure succeeds or throws, so a
			// value can be executed only once. Every Exec method below follows the same pattern.
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecString();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		/// <summary>
		/// The result is limited to CExternalDataIDLength characters, both in the declared SQL
		/// return size and in the output parameter size.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		[return: SqlFacet(MaxSize=SOLVARIAConstants.CExternalDataIDLength)]
		public SqlString ExecExternalData()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecExternalData();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}

		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public SqlInt32 ExecInteger()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecInteger();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		/// <summary>
		/// Same path as ExecBigint.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public SqlInt64 ExecInt64()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecBigint();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}

		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public SqlInt64 ExecBigint()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecBigint();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		/// <summary>
		/// Reads an Int16 output value and returns it as SqlInt16.
		/// </summary>
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public SqlInt16 ExecTinyint()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecTinyint();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}

		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public SqlDecimal ExecDecimal()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecDecimal();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public SqlDouble ExecFloat()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecFloat();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		public SqlDateTime ExecDateTime()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecDateTime();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		[return: SqlFacet(MaxSize=-1)]
		public SqlBytes ExecBlob()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecBlob();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		[return: SqlFacet(MaxSize=-1)]
		public SqlChars ExecClob()
		{
			try
			{
				return SOLVARIAManager.FindSqlProcCall(id).ExecClob();
			}
			finally
			{
				SOLVARIAManager.ReleaseSqlProcCall(id);
			}
		}
		
		[SqlMethod(DataAccess=DataAccessKind.Read,SystemDataAccess=SystemDataAccessKind.Read)]
		[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true, Synchronization = true )]
		[return: SqlFacet(MaxSize=20)]
		public static SqlString GetVersion()
		{
			return typeof(DMSQLPROC).Assembly.GetName().Version.ToString();
		}
		
	};
	
	/// <summary>
	/// Holds one pending procedure call: its name, its named input values, optional context, and
	/// the connection mode. InternalExecute turns these into a single SqlCommand.
	/// </summary>
	class SqlProcCall
	{
	    public Int64 id;
        public String storedProcName;
        public int shareConnection;
        
        /// <summary>
        /// Maps parameter name to a Sql* value. Enumeration order decides the order parameters are
        /// added to the command; since they are named, the order does not affect the match.
        /// </summary>
        private Dictionary<String, Object> sqlParameters;

        // context... if action is executed within a proxy layer, we may need a context... may not!
        private bool hasContext;
        /// <summary>
        /// The user name is a plain string, while the other context values are SqlString and may be
        /// SQL NULL.
        /// </summary>
        private String contextUserName;
        private SqlString contextSession;
        private SqlString contextLanguage;
        private SqlString contextIPAddress;
        private SqlString contextUserAgent;
        private SqlString contextConnectionInfo;
        private SqlString contextProfileParent;

	    public SqlProcCall(Int64 ID, String StoredProcName, int ShareConnection)
	    {
	        id = ID;
	    	storedProcName = StoredProcName;
	    	shareConnection = ShareConnection;
			sqlParameters = new Dictionary<string, object>();
	    }
		
		private object InternalExecute(System.Data.DbType dbType, int size)
		{
			SqlConnection connection;
			if(shareConnection != 0)   // any non-zero value is requesting shared connection...
				connection = SOLVARIAManager.GetConnection();
			else  // ... while 0 will request a non-shared one
				connection = new SqlConnection("context connection=true");
			
			Object resultObj = null;
			
			// For the shared connection this serializes concurrent calls so only one command runs
			// on it at a time. For a per-call connection the lock is on a fresh object and blocks
			// nothing.
			lock(connection)
			{
				// Opens the shared connection again if it is no longer open, and opens the new
				// context connection on every non-shared call.
				if(connection.State != System.Data.ConnectionState.Open)
					connection.Open();
				
				try
				{
					// Context runs on the same connection and before the procedure, so the
					// procedure can see the values it sets.
					if(hasContext)
						InternalSetContext(connection);
				
					SqlCommand command = new SqlCommand(storedProcName, connection);
					command.CommandType = System.Data.CommandType.StoredProcedure;
					command.Connection = connection;
					// AddWithValue lets the provider infer each SQL type from the stored Sql*
					// value.
					foreach(String paramName in sqlParameters.Keys)
					{
						command.Parameters.AddWithValue(paramName, sqlParameters[paramName]);
					}
				
					SqlParameter resultParam = new SqlParameter();
					resultParam.Direction = System.Data.ParameterDirection.Output;
					resultParam.DbType = dbType;
					// A size of 0 leaves Size at its default, which suits fixed-size numeric
					// types. Callers pass 8000 or 77 for bounded strings and -1 for the max-length
					// blob and clob results.
					if(size != 0)
						resultParam.Size = size;
					resultParam.ParameterName = "@Result";
					command.Parameters.Add(resultParam);
				
					// The output value is filled in only after execution, so it is read
					// immediately after this call.
					command.ExecuteNonQuery();
					resultObj = resultParam.Value;
				}
				finally
				{
					// Only the per-call context connection is closed here, also when the call fails; the
					// shared connection stays open for later calls.
					if(shareConnection == 0)
					{
						if(connection.State == System.Data.ConnectionState.Open)
							connection.Close();
					}
				}
			}
			return resultObj;
		}
		
		/// <summary>
		/// Sends seven name/value pairs through the SYS$SET_CONTEXT procedure, one execution each,
		/// reusing one prepared command. Names are limited to 64 characters and values to 2000
		/// characters.
		/// </summary>
		private void InternalSetContext(SqlConnection connection)
		{
			SqlCommand command = new SqlCommand("SYS$SET_CONTEXT", connection);
			command.Connection = connection;
			command.CommandType = System.Data.CommandType.StoredProcedure;
			
			SqlParameter nameParam = new SqlParameter();
			nameParam.Direction = System.Data.ParameterDirection.Input;
			nameParam.DbType = DbType.String;
			nameParam.Size = 64;
			nameParam.ParameterName = "@Name";
			command.Parameters.Add(nameParam);
			
			SqlParameter valueParam = new SqlParameter();
			valueParam.Direction = System.Data.ParameterDirection.Input;
			valueParam.DbType = DbType.String;
			valueParam.Size = 2000;
			valueParam.ParameterName = "@Value";
			command.Parameters.Add(valueParam);
			// The command is prepared once with both parameters declared; only the parameter
			// values change between the executions below.
			command.Prepare();

			// The caller's UserName is stored under the name "AuthName"; the other names match
			// their fields.
			nameParam.Value = "AuthName";
			valueParam.Value = contextUserName;
	        command.ExecuteNonQuery();
			nameParam.Value = "Session";
			valueParam.Value = contextSession;
	        command.ExecuteNonQuery();
			nameParam.Value = "Language";
			valueParam.Value = contextLanguage;
	        command.ExecuteNonQuery();
			nameParam.Value = "IPAddress";
			valueParam.Value = contextIPAddress;
	        command.ExecuteNonQuery();
			nameParam.Value = "UserAgent";
			valueParam.Value = contextUserAgent;
	        command.ExecuteNonQuery();
			nameParam.Value = "ConnectionInfo";
			valueParam.Value = contextConnectionInfo;
	        command.ExecuteNonQuery();
			nameParam.Value = "ProfileParent";
			valueParam.Value = contextProfileParent;
	        command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// Only records the values and sets hasContext; nothing is sent to the server until
		/// InternalExecute runs.
		/// </summary>
		public void SetContext(String UserName, SqlString Session, SqlString Language, SqlString IPAddress, SqlString UserAgent, SqlString ConnectionInfo, SqlString ProfileParent)
		{
			hasContext = true;
			contextUserName = UserName;
			contextSession = Session;
			contextLanguage = Language;
			contextIPAddress = IPAddress;
			contextUserAgent = UserAgent;
			contextConnectionInfo = ConnectionInfo;
			contextProfileParent = ProfileParent;
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException on a duplicate name, so a parameter cannot be
		/// overwritten by setting it again.
		/// </summary>
		public void AddStringParam(String ParamName, SqlString ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}

		public void AddExternalDataParam(String ParamName, SqlString ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}
		
		public void AddIntegerParam(String ParamName, SqlInt32 ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}

		public void AddBigintParam(String ParamName, SqlInt64 ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}
		
		public void AddTinyintParam(String ParamName, SqlInt16 ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}
		
		public void AddDecimalParam(String ParamName, SqlDecimal ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}
		
		public void AddFloatParam(String ParamName, SqlDouble ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}
		
		public void AddDateTimeParam(String ParamName, SqlDateTime ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue);
		}
		
		/// <summary>
		/// ToSqlBinary reads the whole stream into a SqlBinary, which is what gets passed to the
		/// command.
		/// </summary>
		public void AddBlobParam(String ParamName, SqlBytes ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue.ToSqlBinary());
		}
		
		public void AddClobParam(String ParamName, SqlChars ParamValue)
		{
			sqlParameters.Add(ParamName, ParamValue.ToSqlString());
		}
		
		/// <summary>
		/// Requests a String output of up to 8000 characters. A null reference or DBNull both map
		/// to SqlString.Null, and any other value goes through Convert.ToString. The numeric and
		/// date Exec methods below use the same null check with their own Convert calls.
		/// </summary>
		public SqlString ExecString()
		{
			object result = InternalExecute(System.Data.DbType.String, 8000);
			if(result != null && result != DBNull.Value)
				return new SqlString(Convert.ToString(result));
			else
				return SqlString.Null;
		}
		
		public SqlString ExecExternalData()
		{
			object result = InternalExecute(System.Data.DbType.String, SOLVARIAConstants.CExternalDataIDLength);
			if(result != null && result != DBNull.Value)
				return new SqlString(Convert.ToString(result));
			else
				return SqlString.Null;
		}
		
		public SqlInt32 ExecInteger()
		{
			object result = InternalExecute(System.Data.DbType.Int32, 0);
			if(result != null && result != DBNull.Value)
				return new SqlInt32(Convert.ToInt32(result));
			else
				return SqlInt32.Null;
		}	

		public SqlInt64 ExecBigint()
		{
			object result = InternalExecute(System.Data.DbType.Int64, 0);
			if(result != null && result != DBNull.Value)
				return new SqlInt64(Convert.ToInt64(result));
			else
				return SqlInt64.Null;
		}
		
		public SqlInt16 ExecTinyint()
		{
			object result = InternalExecute(System.Data.DbType.Int16, 0);
			if(result != null && result != DBNull.Value)
				return new SqlInt16(Convert.ToInt16(result));
			else
				return SqlInt16.Null;
		}

		public SqlDecimal ExecDecimal()
		{
			object result = InternalExecute(System.Data.DbType.Decimal, 0);
			if(result != null && result != DBNull.Value)
				return new SqlDecimal(Convert.ToDecimal(result));
			else
				return SqlDecimal.Null;
		}
		
		public SqlDouble ExecFloat()
		{
			object result = InternalExecute(System.Data.DbType.Double, 0);
			if(result != null && result != DBNull.Value)
				return new SqlDouble(Convert.ToDouble(result));
			else
				return SqlDouble.Null;
		}
		
		public SqlDateTime ExecDateTime()
		{
			object result = InternalExecute(System.Data.DbType.DateTime, 0);
			if(result != null && result != DBNull.Value)
				return new SqlDateTime(Convert.ToDateTime(result));
			else
				return SqlDateTime.Null;
		}
		
		public SqlBytes ExecBlob()
		{
			// Size -1 requests a max-length binary output, which arrives as a byte array and is
			// wrapped in SqlBytes.
			object result = InternalExecute(System.Data.DbType.Binary, -1);
			if(result != null && result != DBNull.Value)
				return new SqlBytes((byte[])result);
			else
				return SqlBytes.Null;
		}
		
		public SqlChars ExecClob()
		{
			// Also a max-length string, but returned as SqlChars so large text can stream back to
			// SQL.
			object result = InternalExecute(System.Data.DbType.String, -1);
			if(result != null && result != DBNull.Value)
				return new SqlChars(Convert.ToString(result));
			else
				return SqlChars.Null;
		}

	}
	
	/// <summary>
	/// The constant is used both in an attribute and in InternalExecute, so it must stay a
	/// compile-time const.
	/// </summary>
	public static class SOLVARIAConstants
	{
		/// <summary>
		/// The length of an external data id, which is also the result size of ExecExternalData.
		/// </summary>
		public const int CExternalDataIDLength = 77;
	}

}
