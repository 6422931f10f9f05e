/*
 * Checks a server-provided file list against local files, downloads changed files into a fresh
 * temporary staging folder, and then hands the final copy into the application folder to a batch
 * script. The server proxy is taken from the base connection in OnConnected, and every call passes
 * guid and SyncID. VerifyVer leaves the fetched list in fileStr, and DoSyncWork reuses it, so
 * calling VerifyVer and then Synchro costs one list query. DoSyncWork runs on a thread-pool thread
 * and reports per-file, progress and completion events through Post. After SynchroFulfill(false),
 * ExeUpdate copies staging over TargetFolder; Uploadin sends a local folder tree between BeginUp
 * and EndUp.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Insert;
using Ax.Tools;

namespace Ax.Remote
{
	/// <summary>
	/// 文件同步更新客户端类
	/// </summary>
	public class FileSyncClient : ClientObjectBase
	{
		private IFileSyncServer fileSyncServer;
		private string rootFolder;
		private string targetFolder;
		private string configFile;
		/// <summary>
		/// Cached server file list of entries "relative path|last write time" joined by ';'.
		/// VerifyVer leaves it filled only when it returns true, so DoSyncWork can skip a second
		/// query.
		/// </summary>
		private string fileStr = String.Empty;
		private string syncID;

		/// <summary>
		/// 根目录
		/// </summary>
		public string RootFolder
		{
			get { return rootFolder; }
			// Adding a trailing backslash lets later code build paths by plain concatenation, e.g.
			// "C:\App" becomes "C:\App\" and RootFolder + "sub\a.dll" is a valid path.
			set { rootFolder = value.EndsWith("\\") ? value : (value + "\\"); }
		}

		/// <summary>
		/// 目标目录
		/// </summary>
		public string TargetFolder
		{
			get { return targetFolder; }
			set { targetFolder = value.EndsWith("\\") ? value : (value + "\\"); }
		}

		/// <summary>
		/// 同步ID
		/// </summary>
		public string SyncID
		{
			get { return syncID; }
			set { syncID = value; }
		}

		public FileSyncClient()
			: base()
		{
			ServerName = "Remoting_FileSyncServer";
			this.TargetFolder = Application.StartupPath;
			// Naming the staging folder by the current tick count gives each client instance its
			// own empty folder under TEMP.
			this.RootFolder = Environment.GetEnvironmentVariable("TEMP") + "\\" + DateTime.Now.Ticks.ToString();
		}

		#region Methods

		/// <summary>
		/// 开始文件同步
		/// </summary>
		public void Synchro()
		{
			// Without a connection, failure (true) is raised at once on the calling thread and no
			// background work starts.
			if (!this.isConn)
			{
				this.OnSynchroFulfill(true);

				return;
			}
			ThreadPool.QueueUserWorkItem(this.DoSyncWork);
		}

		/// <summary>
		/// 获取主程序文件名
		/// </summary>
		/// <returns></returns>
		public string GetMainFileName()
		{
			return this.fileSyncServer.GetMainFile(guid, SyncID);
		}

		/// <summary>
		/// 获取参数
		/// </summary>
		/// <returns></returns>
		public string GetArgument()
		{
			return this.fileSyncServer.GetArgument(guid, SyncID);
		}

		/// <summary>
		/// 获取服务器端主程序版本号
		/// </summary>
		/// <returns></returns>
		public string GetVersion()
		{
			return this.fileSyncServer.GetVersion(guid, SyncID);
		}

		/// <summary>
		/// 验证文件是否有更新
		/// </summary>
		/// <returns></returns>
		public bool VerifyVer()
		{
			// Both fields are reset first so a failed or empty query cannot leave an older list
			// for DoSyncWork to reuse.
			fileStr = String.Empty;
			configFile = String.Empty;
			try
			{
				fileStr = fileSyncServer.GetFileList(guid, SyncID);
			}
			catch
			{
				return false;
			}
			// Returns true at the first entry whose local file is missing or whose write time
			// differs from the listed one. An entry ending with the server's config file name only
			// has to exist, so a locally edited config never counts as out of date.
			if (fileStr.Length > 0)
			{
				configFile = fileSyncServer.GetConfigFile(guid, SyncID);
				foreach (string file in fileStr.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] fileInfo = file.Split(new Char[] { '|' });
					if (!File.Exists(this.TargetFolder + fileInfo[0]))
					{
						return true;
					}
					else if (configFile.Length > 0)
					{
						if (!fileInfo[0].EndsWith(configFile))
						{
							// Timestamps must match exactly, and the listed text is parsed with
							// the current culture.
							if (new FileInfo(this.TargetFolder + fileInfo[0]).LastWriteTime != DateTime.Parse(fileInfo[1]))
							{
								return true;
							}
						}
					}
					else
					{
						if (new FileInfo(this.TargetFolder + fileInfo[0]).LastWriteTime != DateTime.Parse(fileInfo[1]))
						{
							return true;
						}
					}
				}
			}
			// Clearing on the "no update" path makes a later DoSyncWork query the list again
			// instead of trusting stale data.
			fileStr = String.Empty;
			configFile = String.Empty;
			return false;
		}

		/// <summary>
		/// 获取安装信息
		/// </summary>
		/// <returns></returns>
		public string GetSetupInfo()
		{
			return fileSyncServer.GetSetupInfo(guid, SyncID);
		}

		/// <summary>
		/// 获取产品信息
		/// </summary>
		public string GetProductInfo()
		{
			byte[] buff = null;
			try
			{
				// Any exception from the call or the decompression gives null. Because
				// ZipDecompress returns its input when it cannot read gzip, data that was never
				// gzipped passes through unchanged.
				buff = Encryption.ZipDecompress(fileSyncServer.GetProductInfo(guid, SyncID));
			}
			catch
			{
				return null;
			}

			if (buff == null)
				return null;

			return Encoding.UTF8.GetString(buff);
		}

		/// <summary>
		/// 保存产品信息
		/// </summary>
		public void SaveProductInfo()
		{
			string applicationPath = Application.StartupPath;
			// The settings file is created only when the command file exists and no settings file
			// is present yet, so an existing one is never replaced. It is stored as base64 text of
			// the DES-encrypted product info.
			if (File.Exists(applicationPath + "\\" + Constants.FILE_NAME_CMD))
			{
				if (!File.Exists(applicationPath + "\\" + Constants.FILE_NAME_SETTING))
				{
					string productInfoText = this.GetProductInfo();
					if (productInfoText == null) return;

					string message = String.Format("没有在您的计算机上发现相关的产品配置信息，现准备从服务器端获取配置信息𦸑{0}", productInfoText);

					File.WriteAllText(applicationPath + "\\" + Constants.FILE_NAME_SETTING, Encryption.DESEncrypt(productInfoText, Constants.ENCR_DECR_KEY));
				}
			}
		}

		/// <summary>
		/// 保存产品信息
		/// </summary>
		/// <param name="info"></param>
		public void SaveProductInfo(string info)
		{
			// Unlike the overload above, this one writes into TargetFolder whenever the company
			// bitmap exists and overwrites any existing settings file.
			if (File.Exists(this.TargetFolder + Constants.FILE_NAME_COMPANY_BMP))
			{
					if (info == null) return;

					string message = String.Format("没有在您的计算机上发现相关的产品配置信息，现准备从服务器端获取配置信息𦸑{0}", info);

					File.WriteAllText(this.TargetFolder + Constants.FILE_NAME_SETTING, Encryption.DESEncrypt(info, Constants.ENCR_DECR_KEY));
			}
		}

		/// <summary>
		/// 获取远程图标文件
		/// </summary>
		/// <returns></returns>
		public Image GetImage()
		{
			byte[] buffer = fileSyncServer.GetImage(guid, SyncID);

			if (buffer == null)
				return null;

			// The stream stays open after the method returns, which Bitmap needs for as long as
			// the image is in use.
			MemoryStream ms = new MemoryStream(Encryption.ZipDecompress(buffer));

			return new Bitmap(ms);
		}

		/// <summary>
		/// 运行主程序
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="args"></param>
		public void RunMainFile(string fileName, string args)
		{
			// A missing executable is ignored without an error or event.
			if (File.Exists(this.TargetFolder + fileName))
			{
				Process.Start(this.TargetFolder + fileName, args);
			}
		}

		/// <summary>
		/// 进行文件同步
		/// </summary>
		/// <param name="obj"></param>
		private void DoSyncWork(object obj)
		{
			// Every early exit below reports failure with OnSynchroFulfill(true). Files already
			// written to staging stay there, except on the empty-download path.
			if (this.fileSyncServer == null)
			{
				Post(new SendOrPostCallback(this.OnSynchroFulfill), true);

				return;
			}

			// A list left by an earlier VerifyVer that returned true is reused. Otherwise the list
			// is fetched here, and "nothing to update" is reported as true, the same value as a
			// failure.
			if (fileStr.Length == 0)
			{
				if (!VerifyVer())
				{
					Post(new SendOrPostCallback(this.OnSynchroFulfill), true);

					return;
				}
			}

			if (!Directory.Exists(this.RootFolder))
			{
				try
				{
					Directory.CreateDirectory(this.RootFolder);
				}
				catch
				{
					Post(new SendOrPostCallback(this.OnSynchroFulfill), true);

					return;
				}
			}

			string configFile = fileSyncServer.GetConfigFile(guid, SyncID);
			string[] fileArray = fileStr.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			int maxCount = fileArray.Length;
			int now = 0;
			foreach (string file in fileArray)
			{
				string[] fileInfo = file.Split(new Char[] { '|' });
				// A path that resolves outside the staging folder, such as "..\x.dll", stops the
				// whole sync before anything is written for that entry.
				if (!IsInsideFolder(this.RootFolder, fileInfo[0]))
				{
					Post(new SendOrPostCallback(this.OnSynchroFulfill), true);

					return;
				}
				// Mirrors the entry's subfolder in staging, e.g. "sub\a.dll" creates RootFolder +
				// "sub".
				int index = fileInfo[0].LastIndexOf('\\');
				if (index > -1)
				{
					string path = fileInfo[0].Substring(0, index);
					if (!Directory.Exists(this.RootFolder + path))
					{
						Directory.CreateDirectory(this.RootFolder + path);
					}
				}

				// Existing config files and files with an unchanged timestamp are skipped but
				// still counted. This keeps the last progress value equal to maxCount.
				if (File.Exists(this.TargetFolder + fileInfo[0]))
				{
					if (configFile.Length > 0)
					{
						if (fileInfo[0].EndsWith(configFile))
						{
							now++;

							Post(new SendOrPostCallback(this.OnProgressChanged), new int[] { now, maxCount });

							continue;
						}
					}
					if (new FileInfo(this.TargetFolder + fileInfo[0]).LastWriteTime == DateTime.Parse(fileInfo[1]))
					{
						now++;

						Post(new SendOrPostCallback(this.OnProgressChanged), new int[] { now, maxCount });

						continue;
					}
				}

				Post(new SendOrPostCallback(this.OnSynchroFile), fileInfo[0]);

				byte[] buff = fileSyncServer.DownloadFile(guid, fileInfo[0], SyncID);
				// An empty download is treated as failure and deletes the entire staging folder.
				// RootFolder's trailing backslash is removed first.
				if (buff.Length == 0)
				{
					Directory.Delete(this.RootFolder.Remove(this.RootFolder.Length - 1), true);
					Post(new SendOrPostCallback(this.OnSynchroFulfill), true);

					return;
				}

				try
				{
					File.WriteAllBytes(this.RootFolder + fileInfo[0], Encryption.ZipDecompress(buff));
					// Setting the listed write time on the staged copy means that, once it is
					// copied over, the next VerifyVer sees an exact match and skips the file.
					new FileInfo(this.RootFolder + fileInfo[0]).LastWriteTime = DateTime.Parse(fileInfo[1]);
				}
				catch
				{
					Post(new SendOrPostCallback(this.OnSynchroFulfill), true);

					return;
				}

				now++;

				Post(new SendOrPostCallback(this.OnProgressChanged), new int[] { now, maxCount });
			}

			// Success (false) is reported only after every entry has been skipped or written.
			Post(new SendOrPostCallback(this.OnSynchroFulfill), false);
		}

		/// <summary>
		/// 判断相对路径是否位于指定目录之内
		/// </summary>
		/// <param name="baseFolder"></param>
		/// <param name="relativePath"></param>
		/// <returns></returns>
		private static bool IsInsideFolder(string baseFolder, string relativePath)
		{
			try
			{
				// Both paths are resolved before comparing, and the base gets a trailing separator
				// so "C:\T\123" does not match "C:\T\1234\a". The comparison ignores case.
				// Malformed paths that make GetFullPath throw count as outside.
				string basePath = Path.GetFullPath(baseFolder);
				if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					basePath = basePath + "\\";
				}
				string fullPath = Path.GetFullPath(baseFolder + relativePath);
				return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 执行客户端更新程序
		/// </summary>
		/// <param name="runExe">是否启动主程序文件</param>
		public void ExeUpdate(bool runExe)
		{
			// The staging path without its trailing backslash. If staging was never created, there
			// is nothing to install.
			string srcPath = this.RootFolder.Remove(this.RootFolder.Length - 1);
			if (!Directory.Exists(srcPath)) {
				return;
			}
			// The script sits inside staging. It copies staging over TargetFolder with xcopy,
			// deletes itself, removes staging, and then runs the optional start command.
			// Placeholders: {0} staging, {1} target without its trailing backslash, {2} script
			// path, {3} start command.
			string updateExeFilePath = srcPath + "\\_update.bat";
			string runArgument = String.Empty;
            if (runExe)
            {
                string mainFile = fileSyncServer.GetMainFile(guid, SyncID);
                string argument = fileSyncServer.GetArgument(guid, SyncID);
                // The empty "" is the window title for start, which otherwise treats the first
                // quoted argument as the title rather than the program.
                runArgument = "start \"\" \"" + this.TargetFolder + mainFile + "\"";
                if (argument.Length > 0)
                {
                    runArgument = runArgument + " " + argument;
                }
            }
			// Written in the system ANSI code page so cmd reads non-ASCII paths correctly.
			using (StreamWriter sw = new StreamWriter(updateExeFilePath, false, Encoding.Default))
			{
				sw.Write( "@echo off\r\n" +
					"if exist \"{0}\" xcopy /Y /E /Q \"{0}\" \"{1}\" > nul\r\n" +
					"del /q \"{2}\" \r\n" +
					"rd /s /q \"{0}\" > nul\r\n" +
					"{3}"
					, srcPath, this.TargetFolder.Remove(this.TargetFolder.Length - 1), updateExeFilePath, runArgument);
			}
			if (!Directory.Exists(srcPath))
			{
                return;
			}
            // The script runs with SW_HIDE (0), and WinExec returns without waiting for it to
            // finish.
            WinExec(updateExeFilePath, 0);
            if (runExe)
            {
                try
                {
                    // The registry version is updated only when the main program is started, using
                    // a fresh server query, and errors are ignored.
                    Common.SetRegionVer(this.SyncID, this.GetVersion());
                }
                catch { }
            }
		}

		/// <summary>
		/// 压缩指定文件夹
		/// </summary>
		/// <param name="rootFolder">根目录</param>
		/// <returns></returns>
		public bool Uploadin(string rootFolder)
		{
			// EndUp is sent only when every file uploads. On the first failure the method returns
			// false without EndUp.
			fileSyncServer.BeginUp(this.guid, this.SyncID);
			if (!rootFolder.EndsWith("\\"))
			{
				rootFolder = rootFolder + "\\";
			}
			// Used to cut each full name down to a server-relative name, e.g. root "C:\Pkg\" has
			// length 7, so "C:\Pkg\sub\a.dll" becomes "sub\a.dll".
			int replaceLength = rootFolder.Length;
			if (!this.Uploadin(new DirectoryInfo(rootFolder), replaceLength))
			{
				return false;
			}
			else
			{
				fileSyncServer.EndUp(this.guid, this.SyncID);
				return true;
			}
		}

		/// <summary>
		/// 压缩指定文件夹
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="rootLen"></param>
		/// <returns></returns>
		private bool Uploadin(DirectoryInfo directory, int rootLen)
		{
			// Depth-first walk that sends a folder's own files before its subfolders and stops at
			// the first false.
			FileInfo[] files = directory.GetFiles();
			foreach (FileInfo file in files)
			{
				if (!Uploadin(file.FullName, rootLen))
				{
					return false;
				}
			}

			DirectoryInfo[] dirs = directory.GetDirectories();
			foreach (DirectoryInfo dir in dirs)
			{
				if (!Uploadin(dir, rootLen))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// 压缩指定文件夹
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="rootLen"></param>
		/// <returns></returns>
		private bool Uploadin(String fileName, int rootLen)
		{
			// A read error (null) fails the upload. A zero-length result, from a missing or empty
			// file, is skipped as success. Other files are sent as raw bytes.
			byte[] buffer = GetFileBytes(fileName);
			if (buffer == null)
			{
				return false;
			}
			if (buffer.Length == 0)
			{
				return true;
			}

			return fileSyncServer.Uploadin(this.guid, this.SyncID, buffer, fileName.Substring(rootLen));
		}

		/// <summary>
		/// 从文件中取字节流，读取失败时返回null
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private byte[] GetFileBytes(string fileName)
		{
			if (File.Exists(fileName))
			{
				try
				{
					FileStream fs = File.OpenRead(fileName);
					byte[] buffer = this.GetStreamBytes(fs);
					fs.Dispose();
					return buffer;
				}
				catch
				{
					return null;
				}
			}
			return new byte[0];
		}

		/// <summary>
		/// 从流中取字节流
		/// </summary>
		/// <param name="rStream"></param>
		/// <returns></returns>
		private byte[] GetStreamBytes(Stream rStream)
		{
			int i;
			MemoryStream ms = new MemoryStream();
			// Copies the stream one byte at a time until ReadByte returns -1 at end of stream.
			while ( (i = rStream.ReadByte()) != -1)
			{
				ms.WriteByte((byte)i);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// 通过同步上下文投递回调，没有同步上下文时直接调用
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="state"></param>
		private void Post(SendOrPostCallback callback, object state)
		{
			// With no captured context, callbacks run synchronously on the worker thread, so event
			// handlers then run off the UI thread.
			if (syncContext == null)
			{
				callback(state);
			}
			else
			{
				syncContext.Post(callback, state);
			}
		}

		#endregion

		#region Overrides

		protected override void OnConnected()
		{
			if(this.isConn)
			{
				// The proxy is cast only after a successful connection. Otherwise fileSyncServer
				// stays null and DoSyncWork reports failure.
				this.fileSyncServer = (IFileSyncServer)this.serverObject;
			}

			base.OnConnected();
		}

		#endregion

		#region Events

		#region SynchroFile

		[Category("行为"), Description("文件同步之前触发")]
		public event SynchroFileEventHandler SynchroFile;

		private void OnSynchroFile(string fileName)
		{
			if (SynchroFile == null)
				return;

			SynchroFile(fileName);
		}

		/// <summary>
		/// Adapter matching SendOrPostCallback so the string overload can be posted.
		/// </summary>
		private void OnSynchroFile(object obj)
		{
			this.OnSynchroFile(obj.ToString());
		}

		#endregion

		#region ProgressChanged

		[Category("行为"), Description("文件同步进度值改变后触发")]
		public event ProgressChangedEventHandler ProgressChanged;

		private void OnProgressChanged(int now, int maxCount)
		{
			if (ProgressChanged == null)
				return;

			ProgressChanged(now, maxCount);
		}

		private void OnProgressChanged(object obj)
		{
			// Expects the int[] { now, maxCount } pair built in DoSyncWork.
			int[] arrInt = (int[])obj;

			this.OnProgressChanged(arrInt[0], arrInt[1]);
		}

		#endregion

		#region SynchroFulfill

		[Category("行为"), Description("文件同步完成后触发")]
		public event SynchroFulfillEventHandler SynchroFulfill;

		private void OnSynchroFulfill(bool isFailure)
		{
			if (SynchroFulfill == null)
				return;

			SynchroFulfill(isFailure);
		}

		/// <summary>
		/// The boxed bool is true for failure and false for success.
		/// </summary>
		private void OnSynchroFulfill(object obj)
		{
			this.OnSynchroFulfill((bool)obj);
		}

		#endregion

		#endregion

		/// <summary>
		/// Imported from kernel32 and used only by ExeUpdate to start the update script.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern uint WinExec(string lpCmdLine , uint uCmdShow);
	}
}
