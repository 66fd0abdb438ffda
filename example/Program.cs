/*
 * Builds a goods table through DBclass, inserts three rows, prints them with the row count and
 * next ID, then creates and calls a stored procedure.
 */
namespace Example
{
	using System;
	using System.Data;
	using System.Data.SqlClient;

	/// <summary>
	/// 示例：通过DBclass建物料表，添加物料，列出物料、数量和下一个编号，并调用存储过程.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			DBclass.DBclass db=new DBclass.DBclass();
			db.ExecuteSql("create table goods (id int, name nvarchar(50), amount int)");
			string[] names={"螺栓","螺母","垫圈"};
			for(int i=0;i<names.Length;i++)
			{
				SqlCommand cmd=new SqlCommand("insert into goods values (@id,@name,@amount)");
				// GetNextID is asked before each insert, so the fresh table gets IDs 1, 2 and 3,
				// matching the tests' empty-table and three-row cases.
				cmd.Parameters.AddWithValue("@id",db.GetNextID("goods","id"));
				cmd.Parameters.AddWithValue("@name",names[i]);
				cmd.Parameters.AddWithValue("@amount",(i+1)*100);
				db.ExecuteSql(cmd);
			}
			foreach(DataRow row in db.ExecuteSqlDs("select * from goods order by id","goods").Tables["goods"].Rows)
			{
				Console.WriteLine(row["id"]+"\t"+row["name"]+"\t"+row["amount"]);
			}
			Console.WriteLine("物料数："+db.ExecuteCount("select count(*) from goods"));
			Console.WriteLine("下一个编号："+db.GetNextID("goods","id"));
			db.ExecuteSql("create procedure goods_amount @id int as return (select sum(amount) from goods where id<=@id)");
			int rows;
			// The procedure's return value is printed: ids 1 and 2 hold amounts 100 and 200, so it
			// prints 300.
			Console.WriteLine("存储过程 goods_amount(2)："+db.RunProcedure("goods_amount",new IDataParameter[] { new SqlParameter("@id",2) },out rows));
		}
	}
}
