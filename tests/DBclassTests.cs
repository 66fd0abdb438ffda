/*
 * Starts a Python server script on port 1433 with a fresh data folder, shares it through an xUnit
 * collection fixture, and checks each DBclass call against it. Each server test seeds its own
 * three-row table, so tests stay independent while sharing one server. The assertions also fix how
 * failures surface: some calls return -99, null or an empty DataSet, while others throw.
 */
namespace DBClass.Tests
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.IO;
	using System.Net.Sockets;
	using System.Threading;
	using Xunit;

	/// <summary>
	/// 在新的数据目录上启动 stubs/sqlserver.py，测试结束后停止.
	/// </summary>
	public class SqlServerFixture : IDisposable
	{
		/// <summary>
		/// A random name under the temp folder gives each run an empty data directory, which
		/// Dispose deletes.
		/// </summary>
		public string DataFolder=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());
		private Process server;

		public SqlServerFixture()
		{
			string root=AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries until a folder holding stubs/sqlserver.py is found;
			// if none has it, GetDirectoryName eventually yields null and Path.Combine throws.
			while(!File.Exists(Path.Combine(root,"stubs","sqlserver.py")))
				root=Path.GetDirectoryName(root);
			server=Process.Start(new ProcessStartInfo("python3","\""+Path.Combine(root,"stubs","sqlserver.py")+"\" \""+DataFolder+"\"") { UseShellExecute=false });
			// Polls the port up to 100 times, 100 ms apart (about ten seconds); if it never
			// answers, the constructor returns without error.
			for(int i=0;i<100;i++)
			{
				try
				{
					new TcpClient("127.0.0.1",1433).Close();
					return;
				}
				catch(SocketException)
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			// Kill, then WaitForExit, so the process has ended before its data folder is deleted
			// recursively.
			server.Kill();
			server.WaitForExit();
			Directory.Delete(DataFolder,true);
		}
	}

	/// <summary>
	/// xUnit creates one SqlServerFixture for all classes in the "sqlserver" collection and runs
	/// them one at a time, so they share one server.
	/// </summary>
	[CollectionDefinition("sqlserver")]
	public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
	{
	}

	public class DBclassTests
	{
		[Fact]
		public void StrAndSearReplaceSingleQuotes()
		{
			DBclass.DBclass db=new DBclass.DBclass();
			// str is expected to wrap the text in single quotes and turn an inner single quote
			// into a double quote; sear only does the replacement.
			Assert.Equal("'a\"b'",db.str("a'b"));
			Assert.Equal("a\"b",db.sear("a'b"));
		}
	}

	[Collection("sqlserver")]
	public class DBclassServerTests
	{
		private SqlServerFixture server;
		private DBclass.DBclass db=new DBclass.DBclass();

		public DBclassServerTests(SqlServerFixture server)
		{
			this.server=server;
		}

		/// <summary>
		/// The server outlives single tests, so each caller passes a distinct table name; the table
		/// is seeded with ids 1 to 3 in one batch.
		/// </summary>
		private string Table(string name)
		{
			db.ExecuteSql("create table "+name+" (id int, name nvarchar(50))");
			db.ExecuteSql("insert into "+name+" values (1,'螺栓'); insert into "+name+" values (2,'螺母'); insert into "+name+" values (3,'垫圈')");
			return name;
		}

		[Fact]
		public void ConnectionComesFromConfig()
		{
			Table("config_goods");
			// Checks which database file the server created in its data folder, showing which
			// database the connection targets.
			Assert.True(File.Exists(Path.Combine(server.DataFolder,"wuliao.db")));
			Assert.False(File.Exists(Path.Combine(server.DataFolder,"shiju.db")));
		}

		[Fact]
		public void ExecuteSqlReturnsRowsAffected()
		{
			Table("exec_goods");
			Assert.Equal(2,db.ExecuteSql("update exec_goods set name='x' where id>1"));
			SqlCommand cmd=new SqlCommand("delete from exec_goods where name=@name");
			cmd.Parameters.AddWithValue("@name","x");
			Assert.Equal(2,db.ExecuteSql(cmd));
			// Failures are not thrown here: both overloads are expected to return -99.
			Assert.Equal(-99,db.ExecuteSql("delete from no_table"));
			Assert.Equal(-99,db.ExecuteSql(new SqlCommand("delete from no_table")));
		}

		[Fact]
		public void ExecScalarTellsWhetherRowsCameBack()
		{
			Table("scalar_goods");
			// ExecScalar gives 1 when the query returns a row and 0 when it returns none.
			Assert.Equal(1,db.ExecScalar("select * from scalar_goods where id=1"));
			Assert.Equal(0,db.ExecScalar("select * from scalar_goods where id=9"));
			SqlCommand cmd=new SqlCommand("select * from scalar_goods where id=@id");
			cmd.Parameters.AddWithValue("@id",2);
			Assert.Equal(1,db.ExecScalar(cmd));
			db.BeginTransaction();
			Assert.Equal(1,db.ExecScalar("select * from scalar_goods where id=1"));
			Assert.Equal(1,db.ExecuteSql("insert into scalar_goods values (4,'扳手')"));
			db.Commit();
		}

		[Fact]
		public void ExecuteSqlDsFillsTheNamedTable()
		{
			Table("ds_goods");
			DataSet ds=db.ExecuteSqlDs("select * from ds_goods order by id","goods");
			Assert.Equal("螺母",ds.Tables["goods"].Rows[1]["name"]);
			SqlCommand cmd=new SqlCommand("select name from ds_goods where id>@id");
			cmd.Parameters.AddWithValue("@id",1);
			Assert.Equal(2,db.ExecuteSqlDs(cmd,"goods").Tables["goods"].Rows.Count);
			cmd=new SqlCommand("insert into ds_goods values (4,@name)");
			cmd.Parameters.AddWithValue("@name",new string('料',5000));
			db.ExecuteSql(cmd);
			Assert.Equal(new string('料',5000),db.ExecuteSqlDs("select name from ds_goods where id=4","long").Tables["long"].Rows[0][0]);
			// On a failing query ExecuteSqlDs returns a DataSet with no tables instead of
			// throwing.
			Assert.Empty(db.ExecuteSqlDs("select * from no_table","goods").Tables);
			Assert.Empty(db.ExecuteSqlDs(new SqlCommand("select * from no_table"),"goods").Tables);
		}

		[Fact]
		public void ExecuteSqlDsReapterFillsOnePage()
		{
			Table("page_goods");
			// Arguments 1,1 take one row after skipping the first, so of ids 1, 2, 3 the page
			// holds only id 2.
			DataTable page=db.ExecuteSqlDsReapter("select * from page_goods order by id",1,1,"page").Tables["page"];
			Assert.Equal(1,page.Rows.Count);
			Assert.Equal(2,page.Rows[0]["id"]);
		}

		[Fact]
		public void ExecuteSqlChannelReapterFillsTwoTables()
		{
			Table("channel_goods");
			DataSet ds=db.ExecuteSqlChannelReapter("select * from channel_goods","select count(*) from channel_goods","goods","count");
			Assert.Equal(3,ds.Tables["goods"].Rows.Count);
			Assert.Equal(3,ds.Tables["count"].Rows[0][0]);
			// Unlike ExecuteSqlDs, a failing query here surfaces as SqlException.
			Assert.Throws<SqlException>(()=>db.ExecuteSqlChannelReapter("select * from channel_goods","select * from no_table","a","b"));
		}

		[Fact]
		public void ExecuteSqlDataReaderReadsTheRows()
		{
			Table("reader_goods");
			using(SqlDataReader reader=db.ExecuteSqlDataReader("select name from reader_goods where id=3"))
			{
				Assert.True(reader.Read());
				Assert.Equal("垫圈",reader.GetString(0));
			}
			// A failing or empty query yields null instead of a reader; the ExecScalar after it
			// checks that the instance is still usable.
			Assert.Null(db.ExecuteSqlDataReader("select * from no_table"));
			Assert.Null(db.ExecuteSqlDataReader(""));
			Assert.Equal(1,db.ExecScalar("select * from reader_goods"));
		}

		[Fact]
		public void ExecuteCountAndExecuteSql4ValueExReturnTheFirstValue()
		{
			Table("value_goods");
			Assert.Equal(3,db.ExecuteCount("select count(*) from value_goods"));
			Assert.Equal("螺栓",db.ExecuteSql4ValueEx("select name from value_goods where id=1"));
			// With no row, ExecuteSql4ValueEx throws a plain Exception with this exact message.
			Exception e=Assert.Throws<Exception>(()=>db.ExecuteSql4ValueEx("select name from value_goods where id=9"));
			Assert.Equal("object unavailable!",e.Message);
		}

		[Fact]
		public void RunProcedureInAllFourForms()
		{
			Table("proc_goods");
			// The procedure inserts a row, returns the new count as a result set and returns
			// @id*10, so each form can be checked by number.
			db.ExecuteSql("create procedure add_goods @id int, @name nvarchar(50) as insert into proc_goods values (@id,@name); select count(*) from proc_goods; return @id*10");
			int rows;
			Assert.Throws<SqlException>(()=>db.RunProcedure("no_goods",new IDataParameter[0],out rows));
			// In the out-rows form, id 4 gives return value 40, and rows is 1 from the single
			// insert.
			Assert.Equal(40,db.RunProcedure("add_goods",new IDataParameter[] { new SqlParameter("@id",4),new SqlParameter("@name","扳手") },out rows));
			Assert.Equal(1,rows);
			// An empty procedure name is expected to throw InvalidOperationException, not
			// SqlException.
			Assert.Throws<InvalidOperationException>(()=>db.RunProcedure("",new IDataParameter[0]));
			using(SqlDataReader reader=db.RunProcedure("add_goods",new IDataParameter[] { new SqlParameter("@id",5),new SqlParameter("@name","钳子") }))
			{
				Assert.True(reader.Read());
				// The reader sees the count result: three seeded rows plus ids 4 and 5 make 5.
				Assert.Equal(5,reader.GetInt32(0));
			}
			Assert.Equal(6,db.RunProcedure("add_goods",new IDataParameter[] { new SqlParameter("@id",6),new SqlParameter("@name","锤子") },"count").Tables["count"].Rows[0][0]);
			DataSet ds=new DataSet();
			Assert.Throws<SqlException>(()=>db.RunProcedure("no_goods",new IDataParameter[0],ds,"count"));
			// The fill form writes into the caller's DataSet; adding id 7 makes the count 7.
			db.RunProcedure("add_goods",new IDataParameter[] { new SqlParameter("@id",7),new SqlParameter("@name","锯") },ds,"count");
			Assert.Equal(7,ds.Tables["count"].Rows[0][0]);
		}

		[Fact]
		public void GetNextIDAndKeyExist()
		{
			Table("id_goods");
			// Three seeded ids give next ID 4, and a missing table gives -1 instead of an
			// exception.
			Assert.Equal(4,db.GetNextID("id_goods","id"));
			Assert.Equal(-1,db.GetNextID("no_table","id"));
			Assert.True(db.KeyExist("id_goods","name","螺母"));
			Assert.False(db.KeyExist("id_goods","name","扳手"));
			db.ExecuteSql("delete from id_goods");
			Assert.Equal(1,db.GetNextID("id_goods","id"));
		}

		[Fact]
		public void TransactionCommitKeepsAndRollbackDrops()
		{
			Table("trans_goods");
			db.BeginTransaction();
			// A separate DBclass instance reads the three committed rows while this one holds a
			// transaction.
			Assert.Equal(3,new DBclass.DBclass().ExecuteCount("select count(*) from trans_goods"));
			Assert.Equal(1,db.ExecuteSql("insert into trans_goods values (4,'扳手')"));
			// A nested BeginTransaction, then Rollback and Commit; with the later rollback, the
			// count of 4 below expects exactly one of the three inserts to survive.
			db.BeginTransaction();
			Assert.Equal(1,db.ExecuteSql("insert into trans_goods values (6,'锤子')"));
			db.Rollback();
			db.Commit();
			db.BeginTransaction();
			Assert.Equal(1,db.ExecuteSql("insert into trans_goods values (5,'钳子')"));
			db.Rollback();
			Assert.Equal(4,db.ExecuteCount("select count(*) from trans_goods"));
			db.ExecuteSql("create procedure trans_count as select count(*) from trans_goods");
			db.BeginTransaction();
			Assert.Equal(1,db.ExecuteSql("insert into trans_goods values (5,'钳子')"));
			// The reader, procedure reader, paging and two-table calls must all see the
			// uncommitted id 5 before Commit.
			using(SqlDataReader reader=db.ExecuteSqlDataReader("select * from trans_goods where id=5"))
			{
				Assert.True(reader.Read());
			}
			using(SqlDataReader reader=db.RunProcedure("trans_count",new IDataParameter[0]))
			{
				Assert.True(reader.Read());
			}
			Assert.Single(db.ExecuteSqlDsReapter("select * from trans_goods where id=5",0,1,"page").Tables["page"].Rows);
			Assert.Single(db.ExecuteSqlChannelReapter("select * from trans_goods where id=5","select 1","a","b").Tables["a"].Rows);
			db.Commit();
			Assert.Equal(5,db.ExecuteCount("select count(*) from trans_goods"));
		}

		[Fact]
		public void TransactionFailuresAreThrown()
		{
			Table("fail_goods");
			using(SqlDataReader reader=db.ExecuteSqlDataReader("select * from fail_goods"))
			{
				// BeginTransaction while a reader from this instance is open must throw
				// InvalidOperationException.
				Assert.Throws<InvalidOperationException>(()=>db.BeginTransaction());
			}
			db.BeginTransaction();
			Assert.Equal(1,db.ExecuteSql("insert into fail_goods values (4,'扳手')"));
			using(SqlDataReader reader=db.ExecuteSqlDataReader("select * from fail_goods"))
			{
				// Commit with a reader open must throw as well, and the count of 3 afterwards
				// expects the insert of id 4 to be gone.
				Assert.Throws<InvalidOperationException>(()=>db.Commit());
			}
			Assert.Equal(3,db.ExecuteCount("select count(*) from fail_goods"));
		}
	}
}
