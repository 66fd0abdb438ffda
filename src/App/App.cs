/*
 * Exposes the application's configured connection strings to other code as one static collection.
 */
namespace gov.ixmenix.desktop
{
	using System.Configuration;

	public class App
	{
		/// <summary>
		/// 应用程序配置文件中的数据库连接字符串，["desktop"]为本系统所用的连接.
		/// </summary>
		public static ConnectionStringSettingsCollection Connect=ConfigurationManager.ConnectionStrings;
	}
}
