/*
 * An installer that setup runs through RunInstaller puts an Internet shortcut on the desktop at
 * install and removes it at uninstall. Install takes the name of the folder holding this assembly
 * as the site path under localhost, and takes the icon from that same folder. Uninstall builds the
 * same desktop path to find the file.
 */
using System;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;


namespace DBClass
{
	[RunInstaller(true)]
	public class InstallDB : System.Configuration.Install.Installer
	{


		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 默认构造函数。
		/// </summary>
		public InstallDB()
		{
			//该调用是设计器所必需的。
			InitializeComponent();
		}

		public override void Install(IDictionary stateSaver)
		{
			base.Install (stateSaver);
			//获得放置该安装程序的文件夹。
			string d=Assembly.GetExecutingAssembly().Location;

			//获得虚拟目录

			string[] dArray=d.Split(Path.DirectorySeparatorChar);

			// FileMode.Create overwrites an existing shortcut of the same name, so reinstalling
			// leaves one file.
			StreamWriter sw = new StreamWriter(File.Open (Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory) + Path.DirectorySeparatorChar + "物料管理系统.url", FileMode.Create, FileAccess.Write));
			sw.WriteLine("[InternetShortcut]");
			sw.WriteLine("URL=http://localhost/" + dArray[dArray.Length-2] + "/newlogin.aspx");
			// Cutting at the last separator drops the file name, leaving the assembly's folder.
			sw.WriteLine ("IconFile=" + d.Substring(0,d.LastIndexOf(Path.DirectorySeparatorChar))+Path.DirectorySeparatorChar+"kaoqin.ico");
			sw.WriteLine("IconIndex=0");
			sw.Flush();
			sw.Close();

		}
		public override void Uninstall(IDictionary savedState)
		{
			//删除快捷方式
			string filepath=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)+Path.DirectorySeparatorChar+"物料管理系统.url";
			// The path must match the one Install wrote.
			if(File.Exists(filepath))
			{
				File.Delete(filepath);
			}

		}
        
	}
}
