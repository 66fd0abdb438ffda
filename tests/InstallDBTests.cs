/*
 * Runs the installer against a temporary desktop folder. It checks that Install writes an internet
 * shortcut to the assembly folder's login page, with an icon beside the assembly, and that
 * Uninstall deletes the shortcut.
 */
namespace DBClass.Tests
{
	using System;
	using System.Collections;
	using System.IO;
	using Xunit;

	public class InstallDBTests
	{
		[Fact]
		public void InstallWritesTheShortcutAndUninstallRemovesIt()
		{
			string desktop=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());
			Directory.CreateDirectory(desktop);
			// Set process-wide and never restored, so the installer places the shortcut in this
			// temp folder.
			Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR",desktop);
			string folder=Path.GetDirectoryName(typeof(InstallDB).Assembly.Location);
			string shortcut=Path.Combine(desktop,"物料管理系统.url");
			InstallDB installer=new InstallDB();

			installer.Install(new Hashtable());
			string[] lines=File.ReadAllLines(shortcut);
			Assert.Contains("URL=http://localhost/"+Path.GetFileName(folder)+"/newlogin.aspx",lines);
			Assert.Contains("IconFile="+Path.Combine(folder,"kaoqin.ico"),lines);
			Assert.True(File.Exists(Path.Combine(folder,"kaoqin.ico")));

			installer.Uninstall(null);
			Assert.False(File.Exists(shortcut));
			Directory.Delete(desktop);
		}
	}
}
