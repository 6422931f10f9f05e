// 更新服务端的替身（stand-in for the update server）：本机没有真正的更新服务程序，
// 这个控制台程序在 127.0.0.1 上发布一个 FileSyncServer，供客户端、测试和示例使用。
// 用法：mono FileSyncServer.exe <端口> <发布目录>
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace FileSyncServerStub
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: FileSyncServer.exe <port> <folder>");
				return 2;
			}
			Publish(int.Parse(args[0]), new FileSyncServer(args[1]));
			Console.WriteLine("Remoting_FileSyncServer on tcp://127.0.0.1:" + args[0] + ", folder " + args[1]);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>
		/// 在 127.0.0.1 的指定端口上发布服务对象
		/// </summary>
		public static void Publish(int port, FileSyncServer server)
		{
			IDictionary props = new Hashtable();
			props["name"] = "FileSyncServer";
			props["port"] = port;
			props["bindTo"] = "127.0.0.1";
			ChannelServices.RegisterChannel(new TcpChannel(props, null, null), false);
			RemotingServices.Marshal(server, "Remoting_FileSyncServer");
		}
	}
}
