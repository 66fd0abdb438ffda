/*
 * Wraps one SqlConnection per instance in helpers that run SQL text, caller-built commands and
 * stored procedures, and return row counts, existence flags, DataSets or readers. Many helpers
 * open the connection, run the command and close it in a finally block, and on failure they return
 * -99, an empty DataSet or null after writing the exception to the optional debug writer. A stack
 * of SqlTransaction entries ties them together: while the stack is non-empty the connection stays
 * open, every command is enlisted in the top transaction, and readers are returned without
 * CloseConnection. BeginTransaction must be paired with Commit or Rollback, and nested levels use
 * savepoints on a single real transaction.
 */
namespace DBclass
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Collections.Generic;

	using System.IO;
	
	public class DBclass
	{
		/// <summary>
		/// Fallback connection string, used when strConn finds no usable "desktop" entry.
		/// </summary>
		protected static string strTestConn="data source=localhost;Initial Catalog=shiju;user id=sa;password=YOUR_PASSWORD";
		/// <summary>
		/// Evaluated once, when the type is initialised: if App.Connect is null, has no "desktop"
		/// entry, or that entry is an empty string, strTestConn is used. Later changes to
		/// App.Connect do not affect connections created afterwards.
		/// </summary>
		protected static string strConn=gov.ixmenix.desktop.App.Connect==null 
						|| gov.ixmenix.desktop.App.Connect["desktop"]==null
				       	|| gov.ixmenix.desktop.App.Connect["desktop"].ToString()==""
						?strTestConn:gov.ixmenix.desktop.App.Connect["desktop"].ToString();

		/// <summary>
		/// Each instance owns its own connection, and every method in the class reaches it through
		/// pmyConn.
		/// </summary>
		protected SqlConnection myConn=new SqlConnection(strConn);

		/// <summary>
		/// Transaction depth stack: the bottom entry is the real transaction, and each deeper entry
		/// is the same object pushed again after a savepoint was taken.
		/// </summary>
		private Stack<SqlTransaction> trans = new Stack<SqlTransaction>();
		protected static string mySql;

		/// <summary>
		/// 用于调试时连接SQLServer的连接对象.
		/// </summary>
		protected virtual  System.Data.SqlClient.SqlConnection pmyConn
		{
			get{
				return myConn;
			}
		}
		

		/// <summary>
		/// While this is null, debug writes nothing.
		/// </summary>
		private TextWriter Debug_Output;

		private  bool JudgeDebug()
		{
			bool Debug=false;			
			String str="false";
			if (str != null && str.Equals("true"))
				Debug=true;
			else
				Debug=false;

			return Debug;
		}

		/// <summary>
		/// Appends "&lt;br&gt;" after each message, so the output is meant to be read as an HTML
		/// line break.
		/// </summary>
		protected  void debug(object Debug_Infor){
			if (Debug_Output != null){	
			
				Debug_Output.Write(Debug_Infor);
				Debug_Output.Write("<br>");
			}
		}

		/// <summary>
		/// The writer is stored only when JudgeDebug returns true; otherwise Debug_Output keeps its
		/// previous value.
		/// </summary>
		public  void OpenDebug(TextWriter Do_Output){
			if (JudgeDebug())
				Debug_Output=Do_Output;
		}


		/// <summary>
		/// 执行sql语句
		/// </summary>
		/// <param name="mySql">Sql语句</param>
		/// <returns>整数，-99失败</returns>
		public int ExecuteSql(string mySql)
		{
			debug("现在执行的是DBClass中的ExecuteSql(string)方法，返回类型为：int ");

			// Outside a transaction the connection must be closed on entry, because pmyConnOpen
			// calls Open on it and Open throws on an already open connection.
			SqlCommand myCommand = new SqlCommand(mySql,pmyConn);
			try 
			{
				debug("执行语句为："+mySql);
				pmyConnOpen(myCommand);
				// Returns the number of affected rows; ExecuteNonQuery gives -1 for statements
				// that affect no rows by design, such as SELECT.
				return myCommand.ExecuteNonQuery();
			}
			catch(Exception e)
			{

				debug("异常信息为："+e.ToString());
				// Any failure becomes -99, so callers cannot tell a failure apart from a real
				// count unless they check for this value.
				return(-99);
			}
			finally
			{
				myCommand.Dispose();
				pmyConnClose();
			}
		}

		/// <summary>
		/// 执行sql语句
		/// </summary>
		/// <param name="scmd">Sql命令</param>
		/// <returns>整数，-99失败</returns>
		public int ExecuteSql(SqlCommand scmd)
		{
			debug("现在执行的是DBClass中的ExecuteSql(SqlCommand)方法，返回类型为：int ");

			// The caller's Connection is overwritten, so a command built for another connection
			// runs on this one.
			scmd.Connection=pmyConn;
			try 
			{
				debug("执行语句为："+scmd.CommandText);
				pmyConnOpen(scmd);
				return scmd.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				
				return(-99);
			}
			finally
			{
				// The caller's command is disposed here as well.
				scmd.Dispose();
				pmyConnClose();
			}
		}

		/// <summary>
		/// 执行sql语句，判断返回记录是否为空
		/// </summary>
		/// <param name="mySql">Sql语句</param>
		/// <returns>整数，0表示记录为空</returns>
		public int ExecScalar(string mySql)
		{
			debug("现在执行的是DBClass中的ExecScalar(mySql)方法，返回类型为：int ");
			SqlCommand myCommand = new SqlCommand(mySql,pmyConn);

			try 
			{
				debug("执行语句为："+mySql);
				pmyConnOpen(myCommand);
				// ExecuteScalar is not used: the result only says whether a first row exists, so a
				// row whose value is NULL still yields 1.
				using(SqlDataReader objReader = myCommand.ExecuteReader())
				{
					if(objReader.Read()){
						return 1;
					}
				}
				return 0;
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				return(-99);
			}
			finally
			{
				// The reader has already been disposed by the using block, so the connection can
				// be closed here.
				myCommand.Dispose();
				pmyConnClose();
			}
		}

		/// <summary>
		/// 执行sql语句，判断返回记录是否为空
		/// </summary>
		/// <param name="scmd">Sql命令</param>
		/// <returns>整数，0表示记录为空</returns>
		public int ExecScalar(SqlCommand scmd)
		{
			debug("现在执行的是DBClass中的ExecScalar(SqlCommand)方法，返回类型为：int ");
			scmd.Connection=pmyConn;
			try 
			{
				debug("执行语句为："+scmd.CommandText);
				pmyConnOpen(scmd);
				using(SqlDataReader objReader = scmd.ExecuteReader())
				{
					if(objReader.Read()){
						return 1;
					}
				}
				return 0;
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				return(-99);
			}
			finally
			{
				scmd.Dispose();
				pmyConnClose();
			}
		}

		

		/// <summary>
		/// 替代’符号为“符号，当输入SQL语句时用到，当有单引号出现时，所有查询记录为空
		/// </summary>
		/// <param name="str">待过滤字符</param>
		/// <returns>过滤后字符串</returns>
		public string str(string str)
		{
			// Wraps the value in single quotes after replacing each embedded single quote with a
			// double quote, e.g. O'Brien becomes 'O"Brien'. A null argument throws
			// NullReferenceException.
			return "'"+str.Replace("'","\"")+"'";
		}
        
		/// <summary>
		/// 替代’符号为“符号，当输入查询条件时用到，当有单引号出现时，所有查询记录为空
		/// </summary>
		/// <param name="str">待过滤字符</param>
		/// <returns>过滤后字符串</returns>
		public string sear(string str)
		{
			// Same replacement as str without the surrounding quotes, for text spliced inside an
			// existing quoted literal or LIKE pattern.
			return str.Replace("'","\"");
		}

		/// <summary>
		/// 执行sql语句为动态集合
		/// </summary>
		/// <param name="mySql">sql语句</param>
		/// <returns></returns>
		public DataSet ExecuteSqlDs(string mySql,string myTable)
		{
			debug("现在执行的是DBClass中的ExecuteSqlDs(string,string)方法，返回类型为：DataSet ");

			SqlDataAdapter Adapt=new SqlDataAdapter(mySql,pmyConn); 
			DataSet Ds=new DataSet();
			try
			{
				debug("执行语句为："+mySql);
				pmyConnOpen(Adapt.SelectCommand);
				// The result table is named myTable. On failure the method returns a DataSet with
				// no tables, and GetNextID relies on that.
				Adapt.Fill(Ds,myTable); 
				return Ds;
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				return new DataSet();
			}
			finally
			{
				Adapt.Dispose();
				pmyConnClose();
			}
		}

		/// <summary>
		/// 执行sql语句为动态集合
		/// </summary>
		/// <param name="scmd">Sql命令</param>
		/// <returns></returns>
		public DataSet ExecuteSqlDs(SqlCommand scmd,string myTable)
		{
			debug("现在执行的是DBClass中的ExecuteSqlDs(SqlCommand,string)方法，参数类型为SqlCommand，返回类型为：DataSet ");
			scmd.Connection=pmyConn;
			SqlDataAdapter Adapt=new SqlDataAdapter(); 
			Adapt.SelectCommand=scmd;
			DataSet Ds=new DataSet();
			try
			{
				debug("执行语句为："+scmd.CommandText);
				// pmyConnOpen enlists scmd in the current transaction before the adapter runs it.
				pmyConnOpen(scmd);
				Adapt.Fill(Ds,myTable); 
				return Ds;
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				return new DataSet();
			}
			finally
			{
				pmyConnClose();
			}
		}

		/// <summary>
		/// 返回动态集合，识别分页
		/// </summary>
		/// <param name="mySql"></param>
		/// <param name="startRecord">开始位置</param>
		/// <param name="maxRecords">每页显示记录数</param>
		/// <param name="myTable"></param>
		/// <returns></returns>
		public DataSet ExecuteSqlDsReapter(string mySql,int startRecord,int maxRecords,string myTable)
		{
			debug("现在执行的是DBClass中的ExecuteSqlDsReapter(string,int,int,string)方法，返回类型为：DataSet ");

			SqlCommand Cmd=new SqlCommand(mySql,pmyConn); 
			// No explicit open: Fill opens and then closes a closed connection itself, and it
			// leaves an open one open inside a transaction.
			if (trans.Count > 0) Cmd.Transaction=trans.Peek();
			SqlDataAdapter Adapt=new SqlDataAdapter(Cmd); 
			DataSet Ds=new DataSet();

			try
			{
				debug("执行语句为："+mySql);
				// Paging: startRecord is a zero-based row index, so startRecord 20 with maxRecords
				// 10 loads rows 21 to 30 of the result into myTable.
				Adapt.Fill(Ds,startRecord,maxRecords,myTable); 
				return Ds;
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				return new DataSet();
			}
			finally
			{
				Adapt.Dispose();
			}
		}

		/// <summary>
		/// Loads two queries into one DataSet as two named tables. Without a transaction, each Fill
		/// opens and closes the connection on its own, and errors are rethrown.
		/// </summary>
		public DataSet ExecuteSqlChannelReapter(string mySql1,string mySql2,string myTable1,string myTable2)
		{
			SqlCommand Cmd1=new SqlCommand(mySql1,pmyConn);
			SqlCommand Cmd2=new SqlCommand(mySql2,pmyConn);
			if (trans.Count > 0) Cmd1.Transaction=Cmd2.Transaction=trans.Peek();

			SqlDataAdapter Adapt1=new SqlDataAdapter(Cmd1);
			SqlDataAdapter Adapt2=new
				SqlDataAdapter(Cmd2);
			DataSet Ds=new DataSet();

			try
			{
				Adapt1.Fill(Ds,myTable1);
				Adapt2.Fill(Ds,myTable2);
				return Ds;
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{	
				Adapt1.Dispose();
				Adapt2.Dispose();
			}
		}

		/// <summary>
		/// 执行sql语句为SqlDataReader
		/// </summary>
		/// <param name="mySql">sql语句</param>
		/// <returns></returns>
		public SqlDataReader ExecuteSqlDataReader(string mySql)
		{
			debug("现在执行的是DBClass中的ExecuteSqlDataReader(string)方法，返回类型为：SqlDataReader ");
			SqlCommand myCommand = new SqlCommand(mySql,pmyConn);
			try
			{
				debug("执行语句为："+mySql);
				pmyConnOpen(myCommand);
				// Without a transaction, CloseConnection makes closing the reader also close the
				// shared connection, so the caller must close it before this instance runs
				// anything else. Inside a transaction, the connection stays open for the
				// transaction.
				return myCommand.ExecuteReader(trans.Count > 0 ? CommandBehavior.Default : CommandBehavior.CloseConnection);
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				// On failure no reader exists to close the connection, so it is closed here and
				// null is returned.
				pmyConnClose();
				return null;
			}
			finally
			{
				myCommand.Dispose();
			}
		}

		/// <summary>
		/// 返回受影响行数
		/// </summary>
		/// <param name="mySql">sql语句</param>
		/// <returns></returns>
		public int ExecuteCount(string mySql)
		{
			debug("现在执行的是DBClass中的ExecuteCount(string)方法，返回类型为：int ");
			SqlCommand myCommand = new SqlCommand(mySql,pmyConn);
			myCommand.CommandText = mySql;
			try
			{
				debug("执行语句为："+mySql);
				    pmyConnOpen(myCommand);
				// The cast only succeeds when the first column is an int. NULL (no rows) or
				// another numeric type such as bigint throws, and that error is turned into -99.
				return (int)myCommand.ExecuteScalar();
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				return(-99);
			}
			finally
			{
				myCommand.Dispose();
				pmyConnClose();
			}
		}

		/// <summary>
		/// 执行SQL并返回其数值类型的第一个查询结果
		/// </summary>
		/// <param name="mySql"></param>
		/// <returns></returns>
		public object ExecuteSql4ValueEx(string mySql)
		{
			SqlCommand myCommand = new SqlCommand(mySql,pmyConn);
			try 
			{
				pmyConnOpen(myCommand);
				object objRet = myCommand.ExecuteScalar();
				// Only a missing row gives null here; a NULL column value comes back as
				// DBNull.Value and is returned.
				if(object.Equals(objRet,null)){
					throw new Exception("object unavailable!");
				}
				return objRet;
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				myCommand.Dispose();
				pmyConnClose();
			}
		}
       
		/// <summary>
		/// 根据SQL Server存储过程是否存在整数型返回值检索数据
		/// </summary>
		/// <param name="ProcName"></param>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public SqlCommand BuildIntCommand(string ProcName,IDataParameter[] parameters)
		{
			SqlCommand command=BuildQueryCommand(ProcName,parameters);
			// Captures the procedure's RETURN value; RunProcedure reads it back under the name
			// "ReturnValue".
			command.Parameters.Add(new SqlParameter("ReturnValue",
				SqlDbType.Int,4,ParameterDirection.ReturnValue,
				false,0,0,string.Empty,DataRowVersion.Default,null));
			return command;

		}


		/// <summary>
		/// 返回合适的SQL Server Command对象
		/// </summary>
		/// <param name="ProcName">SQL Server存储过程</param>
		/// <param name="parameters">参数队列</param>
		/// <returns></returns>
		public SqlCommand BuildQueryCommand(string ProcName, IDataParameter[] parameters)
		{
			SqlCommand command = new SqlCommand(ProcName, pmyConn);
			command.CommandType=CommandType.StoredProcedure;
			if (trans.Count > 0) command.Transaction=trans.Peek();
			// Each element is cast to SqlParameter, so any other IDataParameter implementation
			// throws InvalidCastException. A SqlParameter already added to another command cannot
			// be added again.
			foreach(SqlParameter parameter in parameters)
			{
				command.Parameters.Add(parameter);
			}
			return command;
		}

		/// <summary>
		/// 执行数据库记录添加，修改和删除操作
		/// </summary>
		/// <param name="ProcName">存储过程名称</param>
		/// <param name="parameters">存储过程参数</param>
		/// <param name="rowsAffected">输出参数，实行结果影响的行数</param>
		/// <returns>存储过程的返回值</returns>
		public int RunProcedure(string ProcName, IDataParameter[] parameters, out int rowsAffected)
		{
			// The connection is opened before the command is built; BuildQueryCommand enlists it
			// in the current transaction if there is one.
			pmyConnOpen();

			int result;
			SqlCommand command=BuildIntCommand(ProcName,parameters);
			try
			{
				rowsAffected = command.ExecuteNonQuery();
				// The cast throws if the procedure's RETURN value is null. Exceptions propagate to
				// the caller after the connection is closed.
				result = (int)command.Parameters["ReturnValue"].Value;
			}
			finally
			{
				pmyConnClose();
			}
			return result;
		}

		
		/// <summary>
		/// 执行数据库记录添加，修改和删除操作
		/// </summary>
		/// <param name="ProcName">存储过程名称</param>
		/// <param name="parameters">存储过程参数</param>
		/// <returns>SqlDataReader</returns>
		public SqlDataReader RunProcedure(string ProcName,IDataParameter[] parameters)
		{
			pmyConnOpen();

			SqlDataReader returnReader;
			SqlCommand command=BuildQueryCommand(ProcName,parameters);
			command.CommandType=CommandType.StoredProcedure;
			try
			{
				// Same connection handling as ExecuteSqlDataReader, except that errors are
				// rethrown after closing instead of returning null.
				returnReader=command.ExecuteReader(trans.Count > 0 ? CommandBehavior.Default : CommandBehavior.CloseConnection);
			}
			catch
			{
				pmyConnClose();
				throw;
			}
			return returnReader;
		}
		
		
		
		/// <summary>
		/// 执行数据库记录添加，修改和删除操作
		/// </summary>
		/// <param name="ProcName">存储过程名称</param>
		/// <param name="parameters">存储过程参数</param>
		/// <returns>DataSet</returns>
		public DataSet RunProcedure(string ProcName,IDataParameter[] parameters,string tableName)
		{
			DataSet dataSet=new DataSet();
			SqlDataAdapter sqlDA=new SqlDataAdapter();
			sqlDA.SelectCommand=BuildQueryCommand(ProcName,parameters);
			// Fill opens and closes the connection itself when it is closed, so no explicit open
			// is needed before it.
			sqlDA.Fill(dataSet,tableName);
			pmyConnClose();
			return dataSet;
		}

		
		
		/// <summary>
		/// 执行数据库记录添加，修改和删除操作
		/// </summary>
		/// <param name="ProcName">存储过程名称</param>
		/// <param name="parameters">存储过程参数</param>
		/// <param name="myDs">DataSet</param>
		/// <param name="tableName"></param>
		public void RunProcedure(string ProcName,IDataParameter[] parameters,DataSet myDs,string tableName)
		{
			pmyConnOpen();

			SqlDataAdapter sqlDA=new SqlDataAdapter();
			// BuildIntCommand attaches a RETURN value parameter, but this overload only fills the
			// caller's DataSet and does not read that value.
			sqlDA.SelectCommand=BuildIntCommand(ProcName,parameters);
			try
			{
				sqlDA.Fill(myDs,tableName);
			}
			finally
			{
				pmyConnClose();
			}

		}

		/// <summary>
		/// 取得最大编号,给一般数据库.
		/// </summary>
		/// <param name="table">表名</param>
		/// <param name="field">字段名</param>
		/// <returns></returns>
		public long GetNextID(string table,string field) 
		{ 
			// Reads MAX(field) and adds one, e.g. a maximum of 41 gives 42.
			String strSql="select max("+field+") from "+table;
			DataSet ds = this.ExecuteSqlDs(strSql,"max");
			// A DataSet with no tables means ExecuteSqlDs failed, which is reported as -1.
			if(ds.Tables.Count==0) return -1;
			if(ds.Tables[0].Rows.Count>0)
			{
				// MAX over an empty table is NULL, which becomes DBNull, whose ToString is "", so
				// numbering starts at 1.
				if(ds.Tables[0].Rows[0].ItemArray[0].ToString()=="") return 1;
				return long.Parse(ds.Tables[0].Rows[0][0].ToString())+1;
			}
			else
				return -1;
		}

		/// <summary>
		/// 检查该关键字的值在表里面是否存在.
		/// </summary>
		/// <param name="table">表名</param>
		/// <param name="filed">字段名</param>
		/// <param name="value">要检查的值</param>
		/// <returns></returns>
		public bool KeyExist(string table,string filed,string value) 
		{
			string strSql="select count(*) from "+table+" where "+filed+" = @value";
			SqlCommand myCommand = new SqlCommand(strSql,pmyConn);
			// The value is passed as a parameter, and null is sent as an empty string. Table and
			// field names are concatenated into the SQL text.
			myCommand.Parameters.AddWithValue("@value",value ?? "");
			try
			{
				debug("执行语句为："+strSql);
				pmyConnOpen(myCommand);
				return((int)myCommand.ExecuteScalar()>0);
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				// A failed query reports the key as absent.
				return false;
			}
			finally
			{
				myCommand.Dispose();
				pmyConnClose();
			}
		}

		/// <summary>
		/// 开始事务
		/// </summary>
		public void BeginTransaction()
		{
			debug("现在执行的是DBClass中的BeginTransaction()方法，返回类型为：void ");
			try 
			{
				pmyConnOpen();
				// The first call opens the connection and begins the real transaction. Later calls
				// reuse it and take a savepoint named after the current depth: the second call
				// saves "trans1" and the third "trans2".
				SqlTransaction myTrans = trans.Count > 0 ? trans.Peek() : pmyConn.BeginTransaction();	
				if (trans.Count > 0) myTrans.Save("trans"+trans.Count);
				trans.Push(myTrans);
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				throw;
			}
		}

		/// <summary>
		/// 提交事物
		/// </summary>
		public void Commit()
		{
			debug("现在执行的是DBClass中的Commit()方法，返回类型为：void ");
			try 
			{
				if (trans.Count > 0)
				{
				    SqlTransaction myTrans = trans.Pop();	
				    // Only the outermost Commit commits. An inner Commit just drops one level, and
				    // its work is committed or rolled back with the outer transaction.
				    if (trans.Count == 0) myTrans.Commit();
				    pmyConnClose();
			    }
			}
			catch(Exception e)
			{
				debug("异常信息为："+e.ToString());
				pmyConnClose();
				throw;
			}
		}

		/// <summary>
		/// 回滚事物
		/// </summary>
		public void Rollback()
		{
			debug("现在执行的是DBClass中的Rollback()方法，返回类型为：void ");
			try 
			{
				if (trans.Count > 0)
				{
					SqlTransaction myTrans = trans.Pop();	
					// After the pop, Count equals the depth at which this level's savepoint was
					// saved. For example, at depth 3 the pop leaves 2, and the call rolls back to
					// "trans2", taken by the third BeginTransaction. At depth 1 the whole
					// transaction is rolled back.
					if (trans.Count > 0) myTrans.Rollback("trans"+trans.Count);
					else myTrans.Rollback();
					pmyConnClose();
				}
			}
			catch(Exception e)
			{
				// Unlike Commit, Rollback logs the exception and does not rethrow it.
				debug("异常信息为："+e.ToString());
				pmyConnClose();
			}
		}

		private void pmyConnOpen()
		{
			// Inside a transaction the connection is already open, and calling Open again would
			// throw.
			if (trans.Count > 0) return;
			pmyConn.Open();
		}

		private void pmyConnOpen(SqlCommand cmd)
		{
			pmyConnOpen();
			// Enlists the command in the innermost level. All levels share one SqlTransaction
			// object, so this is always the real transaction.
			if (trans.Count > 0) cmd.Transaction=trans.Peek();
		}

		private void pmyConnClose()
		{
			// The connection must stay open until the outermost Commit or Rollback, because
			// closing it would end the transaction.
			if (trans.Count > 0) return;
			pmyConn.Close();
		}
	}
}
