/*
 * Tests Insert.Common's registry and command helpers. A product written under the Uninstall key
 * keeps its version, and that version can be changed, until UnRegionProduct removes it; after that
 * GetRegionVer gives an empty string and SetRegionVer false. RegServer and UnRegServer are checked
 * through the file named by CMD_LOG, where each call must leave its regasm line followed by exit.
 */
using System;
using System.IO;
using Insert;
using Microsoft.Win32;
using Xunit;

namespace Ax.Tests
{
	public class CommonTests
	{
		[Fact]
		public void RegionProductKeepsVersionUntilUnregioned()
		{
			// CreateSubKey opens the key if it exists and creates it otherwise, so the parent key
			// is present before RegionProduct runs.
			Registry.LocalMachine.CreateSubKey(Constants.REGEDIT_UNINSTALL_KEY).Close();
			Common.RegionProduct("AxTestProduct", "app.ico", "uninstall.exe", "Product", "1.0.0", "Company", "http://localhost/");
			string uninstallFile;
			Assert.Equal("1.0.0", Common.GetRegionVer("AxTestProduct", out uninstallFile));
			Assert.Equal("uninstall.exe", uninstallFile);
			Assert.True(Common.SetRegionVer("AxTestProduct", "1.1.0"));
			Assert.Equal("1.1.0", Common.GetRegionVer("AxTestProduct", out uninstallFile));

			Common.UnRegionProduct("AxTestProduct");
			Assert.Equal("", Common.GetRegionVer("AxTestProduct", out uninstallFile));
			Assert.False(Common.SetRegionVer("AxTestProduct", "1.2.0"));
		}

		[Fact]
		public void RegServerAndUnRegServerTypeRegasmIntoCmd()
		{
			string log = Path.Combine(ServerFixture.NewFolder(), "cmd.log");
			Environment.SetEnvironmentVariable("CMD_LOG", log);
			Common.RegServer("C:\\App\\Server.dll");
			Common.UnRegServer("C:\\App\\Server.dll");
			Assert.Equal(new[] { "regasm \"C:\\App\\Server.dll\" /codebase", "exit", "regasm \"C:\\App\\Server.dll\" /u", "exit" }, File.ReadAllLines(log));
		}
	}
}
