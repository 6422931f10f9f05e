/*
 * Connects a FileSyncClient using the server address, SyncID, user name and password from its four
 * arguments, then prints the version and main file and saves the product info. When VerifyVer
 * returns true, it runs Synchro, blocks until SynchroFulfill fires, and calls ExeUpdate only if no
 * failure was reported.
 */
using System;
using System.Threading;
using Ax.Remote;

namespace Updater
{
	/// <summary>
	/// 更新程序示例：连接更新服务端，检查、下载并执行更新
	/// 用法：Updater.exe <服务器地址，如 127.0.0.1:9090> <SyncID> <用户名> <密码>
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// With fewer than four arguments, indexing args throws before any connection is tried.
			FileSyncClient client = new FileSyncClient { Url = args[0], SyncID = args[1], UserName = args[2], Password = args[3] };
			client.Connected += (sender, isConn) => Console.WriteLine("Connected: " + isConn);
			if (!client.Connect(null))
			{
				return 1;
			}
			Console.WriteLine("Version: " + client.GetVersion() + ", main file: " + client.GetMainFileName());
			client.SaveProductInfo();
			if (client.VerifyVer())
			{
				ManualResetEvent done = new ManualResetEvent(false);
				bool failure = true;
				client.SynchroFile += fileName => Console.WriteLine("Downloading " + fileName);
				client.ProgressChanged += (now, maxCount) => Console.WriteLine("Progress " + now + "/" + maxCount);
				client.SynchroFulfill += isFailure => { failure = isFailure; done.Set(); };
				client.Synchro();
				// Blocks with no timeout, so a SynchroFulfill that is never raised hangs the
				// program here.
				done.WaitOne();
				Console.WriteLine("Synchro failed: " + failure);
				if (!failure)
				{
					client.ExeUpdate(true);
					Console.WriteLine("Update written to " + client.RootFolder + "_update.bat and started");
				}
			}
			else
			{
				Console.WriteLine("Up to date: " + client.TargetFolder);
			}
			client.Disconnection();
			return 0;
		}
	}
}
