/*
 * Runs FileSyncClient against a FileSyncServer published over .NET Remoting on a free loopback
 * port. ServerFixture is shared by every test in the class through IClassFixture. It builds a
 * release of three files for SyncID AxTestApp plus an ini of settings and credentials. NewClient
 * gives each test a fresh client whose TargetFolder holds a copy of that release with matching
 * write times and whose RootFolder starts empty. Tests then alter the copy and check what the
 * client reports, downloads, uploads, writes or runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ax.Remote;
using Ax.Tools;
using FileSyncServerStub;
using Insert;
using Microsoft.Win32;
using Xunit;

namespace Ax.Tests
{
	/// <summary>
	/// 在测试进程里的回环端口上发布替身服务端，发布库里有 SyncID “AxTestApp” 的一个版本
	/// </summary>
	public class ServerFixture
	{
		/// <summary>
		/// Field initializers run before the constructor body, so this folder exists when the ini
		/// and release are written into it.
		/// </summary>
		public readonly string Folder = NewFolder();
		public readonly string Release;
		public readonly int Port;
		/// <summary>
		/// Both release files and client copies get this write time, so VerifyVer starts from
		/// "nothing changed". It has whole seconds, so it survives the server's second-precision
		/// list format.
		/// </summary>
		public static readonly DateTime Time = new DateTime(2024, 5, 6, 7, 8, 9);

		public ServerFixture()
		{
			// The server looks up keys as "<SyncID>.<name>", and image paths resolve against
			// Folder, so logo.png is written beside the ini.
			File.WriteAllLines(Path.Combine(Folder, "FileSyncServer.ini"), new[] { "user=admin", "password=secret",
				"AxTestApp.mainFile=App.sh", "AxTestApp.argument=-update", "AxTestApp.version=1.2.3", "AxTestApp.configFile=App.config",
				"AxTestApp.setupInfo=setup", "AxTestApp.productInfo=产品信息", "AxTestApp.image=logo.png" });
			new Bitmap(3, 2).Save(Path.Combine(Folder, "logo.png"));
			Release = Path.Combine(Folder, "AxTestApp");
			Directory.CreateDirectory(Path.Combine(Release, "lib"));
			// These three files make the server's list three entries long, which yields the "1/3"
			// to "3/3" progress expected in the Synchro test.
			foreach (string file in new[] { "App.sh", "App.config", Path.Combine("lib", "data.txt") })
			{
				File.WriteAllText(Path.Combine(Release, file), "content of " + file);
				File.SetLastWriteTime(Path.Combine(Release, file), Time);
			}
			// Port 0 lets the OS pick a free loopback port; the listener is stopped so Publish can
			// bind that port itself.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Program.Publish(Port, new FileSyncServer(Folder));
		}

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ax-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// 新的客户端，如控制台程序一样没有同步上下文，目标目录里放着发布版本的副本
		/// </summary>
		public FileSyncClient NewClient(string password = "secret")
		{
			// The ambient context is cleared only around the constructor and restored afterwards,
			// so the calling thread's context stays unchanged.
			SynchronizationContext context = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(null);
			FileSyncClient client = new FileSyncClient { Url = "127.0.0.1:" + Port, UserName = "admin", Password = password, SyncID = "AxTestApp" };
			SynchronizationContext.SetSynchronizationContext(context);
			client.RootFolder = NewFolder();
			client.TargetFolder = NewFolder();
			foreach (string file in Directory.GetFiles(Release, "*", SearchOption.AllDirectories))
			{
				// The +1 drops the leading separator, so this path is correct only when
				// TargetFolder already ends with one.
				string copy = client.TargetFolder + file.Substring(Release.Length + 1);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
				File.SetLastWriteTime(copy, Time);
			}
			return client;
		}
	}

	public class FileSyncClientTests : IClassFixture<ServerFixture>
	{
		private readonly ServerFixture server;

		public FileSyncClientTests(ServerFixture server)
		{
			this.server = server;
		}

		[Fact]
		public void ConnectTellsResultAndDisconnectionTellsFalse()
		{
			FileSyncClient client = server.NewClient();
			List<bool> connected = new List<bool>();
			client.Connected += (sender, isConn) => connected.Add(isConn);
			Assert.True(client.Connect(null));
			client.Disconnection();
			Assert.Equal(new[] { true, false }, connected);

			// The server compares credentials with the ini, so a wrong password yields false.
			Assert.False(server.NewClient("wrong").Connect(null));

			FileSyncClient asynch = server.NewClient();
			ManualResetEvent done = new ManualResetEvent(false);
			bool result = false;
			asynch.Connected += (sender, isConn) => { result = isConn; done.Set(); };
			asynch.AsynchConnect("info");
			Assert.True(done.WaitOne(10000));
			Assert.True(result);
			asynch.Disconnection();
		}

		[Fact]
		public void AnswersWhatTheServerHoldsForTheSyncID()
		{
			FileSyncClient client = server.NewClient();
			client.Connect(null);
			Assert.Equal("1.2.3", client.GetVersion());
			Assert.Equal("App.sh", client.GetMainFileName());
			Assert.Equal("-update", client.GetArgument());
			Assert.Equal("setup", client.GetSetupInfo());
			Assert.Equal("产品信息", client.GetProductInfo());
			Image image = client.GetImage();
			Assert.Equal(new Size(3, 2), image.Size);
			// An unknown SyncID has no image key, so the server returns null and GetImage must
			// too.
			client.SyncID = "NoImage";
			Assert.Null(client.GetImage());
			client.Disconnection();
		}

		[Fact]
		public void VerifyVerSeesMissingAndChangedFilesButNotAChangedConfig()
		{
			FileSyncClient client = server.NewClient();
			client.Connect(null);
			// A newer App.config alone leaves VerifyVer false, but a deleted App.config or a newer
			// App.sh makes it true.
			Assert.False(client.VerifyVer());
			File.SetLastWriteTime(client.TargetFolder + "App.config", ServerFixture.Time.AddDays(1));
			Assert.False(client.VerifyVer());
			File.SetLastWriteTime(client.TargetFolder + "App.sh", ServerFixture.Time.AddDays(1));
			Assert.True(client.VerifyVer());
			File.SetLastWriteTime(client.TargetFolder + "App.sh", ServerFixture.Time);
			File.Delete(client.TargetFolder + "App.config");
			Assert.True(client.VerifyVer());
			client.Disconnection();
		}

		[Fact]
		public void SynchroFetchesOnlyMissingAndChangedFiles()
		{
			FileSyncClient client = server.NewClient();
			List<string> files = new List<string>();
			List<string> events = new List<string>();
			client.SynchroFile += fileName => files.Add(fileName);
			client.ProgressChanged += (now, maxCount) => events.Add(now + "/" + maxCount);
			ManualResetEvent done = new ManualResetEvent(false);
			client.SynchroFulfill += isFailure => { events.Add("failure " + isFailure); done.Set(); };
			client.Synchro();
			// Without Connect, Synchro reports only failure True, with no file or progress events.
			Assert.Equal(new[] { "failure True" }, events);

			events.Clear();
			done.Reset();
			client.Connect(null);
			File.Delete(client.TargetFolder + "lib\\data.txt");
			File.SetLastWriteTime(client.TargetFolder + "App.sh", ServerFixture.Time.AddDays(1));
			File.SetLastWriteTime(client.TargetFolder + "App.config", ServerFixture.Time.AddDays(1));
			client.Synchro();
			Assert.True(done.WaitOne(10000));
			files.Sort(StringComparer.Ordinal);
			Assert.Equal(new[] { "App.sh", "lib\\data.txt" }, files);
			// All three listed files count toward progress, but only the deleted and the changed
			// non-config file are fetched, into RootFolder, keeping the server's write time.
			Assert.Equal(new[] { "1/3", "2/3", "3/3", "failure False" }, events);
			Assert.Equal(new[] { "App.sh", "data.txt" }, Array.ConvertAll(Directory.GetFiles(client.RootFolder, "*", SearchOption.AllDirectories), Path.GetFileName));
			Assert.Equal("content of App.sh", File.ReadAllText(client.RootFolder + "App.sh"));
			Assert.Equal(ServerFixture.Time, File.GetLastWriteTime(client.RootFolder + "lib\\data.txt"));
			client.Disconnection();
		}

		[Fact]
		public void ExeUpdateWritesBatchRunsItAndRecordsVersion()
		{
			Registry.LocalMachine.CreateSubKey(Constants.REGEDIT_UNINSTALL_KEY).Close();
			// Registers version 1.0.0 first, so the final check proves ExeUpdate recorded the
			// server's 1.2.3.
			Common.RegionProduct("AxTestApp", "app.ico", "uninstall.exe", "App", "1.0.0", "Company", "http://localhost/");
			string log = Path.Combine(ServerFixture.NewFolder(), "winexec.log");
			// WINEXEC_LOG names the file where the started command line is written, checked below
			// against the batch path.
			Environment.SetEnvironmentVariable("WINEXEC_LOG", log);
			FileSyncClient client = server.NewClient();
			client.Connect(null);
			File.Delete(client.TargetFolder + "App.sh");
			ManualResetEvent done = new ManualResetEvent(false);
			client.SynchroFulfill += isFailure => done.Set();
			client.Synchro();
			Assert.True(done.WaitOne(10000));

			client.ExeUpdate(true);
			string batch = client.RootFolder + "_update.bat";
			Assert.Equal(batch, File.ReadAllText(log).Trim());
			string text = File.ReadAllText(batch);
			Assert.Contains("xcopy /Y /E /Q \"" + client.RootFolder.TrimEnd('\\') + "\" \"" + client.TargetFolder.TrimEnd('\\') + "\"", text);
			Assert.Contains("start \"\" \"" + client.TargetFolder + "App.sh\" -update", text);
			string uninstallFile;
			Assert.Equal("1.2.3", Common.GetRegionVer("AxTestApp", out uninstallFile));
			client.Disconnection();
			Common.UnRegionProduct("AxTestApp");
		}

		[Fact]
		public void UploadinPutsAFolderIntoTheRelease()
		{
			string folder = ServerFixture.NewFolder();
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
			File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
			FileSyncClient client = server.NewClient();
			client.SyncID = "Uploaded";
			client.Connect(null);
			Assert.True(client.Uploadin(folder));
			// The upload goes into the new SyncID Uploaded and keeps the sub/b.txt layout.
			Assert.Equal("a", File.ReadAllText(Path.Combine(server.Folder, "Uploaded", "a.txt")));
			Assert.Equal("b", File.ReadAllText(Path.Combine(server.Folder, "Uploaded", "sub", "b.txt")));
			client.Disconnection();
		}

		[Fact]
		public void SaveProductInfoWritesEncryptedSettingOnlyBesideCompanyBmp()
		{
			FileSyncClient client = server.NewClient();
			client.SaveProductInfo("info");
			// With no Company.bmp in TargetFolder, no setting file is written.
			Assert.False(File.Exists(client.TargetFolder + Constants.FILE_NAME_SETTING));
			File.WriteAllText(client.TargetFolder + Constants.FILE_NAME_COMPANY_BMP, "");
			client.SaveProductInfo("info");
			string setting = File.ReadAllText(client.TargetFolder + Constants.FILE_NAME_SETTING);
			Assert.NotEqual("info", setting);
			Assert.Equal("info", Encryption.DESDecrypt(setting, Constants.ENCR_DECR_KEY));
		}

		[Fact]
		public void RunMainFileStartsTheProgramWithItsArguments()
		{
			FileSyncClient client = server.NewClient();
			string output = Path.GetFullPath(client.TargetFolder + "out.txt");
			// The script writes to a temp file and then renames it, so the polling loop (at most
			// 100 × 100 ms) never reads a half-written output; chmod makes the script startable
			// directly.
			File.WriteAllText(client.TargetFolder + "main.sh", "#!/bin/sh\necho \"$@\" > \"" + output + ".tmp\"; mv \"" + output + ".tmp\" \"" + output + "\"\n");
			Process.Start("chmod", "+x " + Path.GetFullPath(client.TargetFolder + "main.sh")).WaitForExit();
			client.RunMainFile("main.sh", "one two");
			for (int i = 0; i < 100 && !File.Exists(output); i++)
			{
				Thread.Sleep(100);
			}
			Assert.Equal("one two", File.ReadAllText(output).Trim());
		}
	}
}
