// 更新服务端的替身（stand-in for the update server）：以一个目录为发布库，实现客户端调用的 IFileSyncServer 成员。
// <目录>/<SyncID>/ 下的文件就是该 SyncID 的发布版本；<目录>/FileSyncServer.ini 是“键=值”的纯文本配置：
// user、password，以及每个 SyncID 的 <SyncID>.mainFile、.argument、.version、.configFile、.setupInfo、.productInfo、.image。
using System;
using System.IO;
using System.Text;
using Ax.Remote;
using Ax.Tools;

namespace FileSyncServerStub
{
	/// <summary>
	/// 文件同步更新服务端的替身
	/// </summary>
	public class FileSyncServer : MarshalByRefObject, IFileSyncServer
	{
		private readonly string folder;

		public FileSyncServer(string folder)
		{
			this.folder = Path.GetFullPath(folder);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// 读取配置文件里的一项，没有时返回空串
		/// </summary>
		private string Setting(string key)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(folder, "FileSyncServer.ini")))
			{
				int index = line.IndexOf('=');
				if (index > 0 && line.Substring(0, index).Trim() == key)
				{
					return line.Substring(index + 1).Trim();
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// 发布目录里的相对路径对应的完整路径，离开该目录时返回 null
		/// </summary>
		private static string Inside(string baseFolder, string relativePath)
		{
			string basePath = Path.GetFullPath(baseFolder) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(basePath + relativePath.Replace('\\', Path.DirectorySeparatorChar));
			return fullPath.StartsWith(basePath) ? fullPath : null;
		}

		private string Release(string syncID)
		{
			return Inside(folder, syncID);
		}

		private string UploadFolder(string guid)
		{
			return Path.Combine(folder, ".upload", guid);
		}

		public bool Connect(string guid, string info, string userName, string password)
		{
			return userName == Setting("user") && password == Setting("password");
		}

		public void Disconnection(string guid)
		{
		}

		public string GetMainFile(string guid, string syncID)
		{
			return Setting(syncID + ".mainFile");
		}

		public string GetArgument(string guid, string syncID)
		{
			return Setting(syncID + ".argument");
		}

		public string GetVersion(string guid, string syncID)
		{
			return Setting(syncID + ".version");
		}

		public string GetConfigFile(string guid, string syncID)
		{
			return Setting(syncID + ".configFile");
		}

		public string GetSetupInfo(string guid, string syncID)
		{
			return Setting(syncID + ".setupInfo");
		}

		public byte[] GetProductInfo(string guid, string syncID)
		{
			return Encryption.ZipCompress(Encoding.UTF8.GetBytes(Setting(syncID + ".productInfo")));
		}

		public byte[] GetImage(string guid, string syncID)
		{
			string image = Setting(syncID + ".image");
			if (image.Length == 0)
			{
				return null;
			}
			return Encryption.ZipCompress(File.ReadAllBytes(Inside(folder, image)));
		}

		public string GetFileList(string guid, string syncID)
		{
			string release = Release(syncID);
			StringBuilder list = new StringBuilder();
			if (release != null && Directory.Exists(release))
			{
				foreach (string file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
				{
					list.Append(file.Substring(release.Length + 1).Replace(Path.DirectorySeparatorChar, '\\'))
						.Append('|').Append(File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss")).Append(';');
				}
			}
			return list.ToString();
		}

		public byte[] DownloadFile(string guid, string fileName, string syncID)
		{
			string release = Release(syncID);
			string file = release == null ? null : Inside(release, fileName);
			if (file == null || !File.Exists(file))
			{
				return new byte[0];
			}
			return Encryption.ZipCompress(File.ReadAllBytes(file));
		}

		public void BeginUp(string guid, string syncID)
		{
			string upload = UploadFolder(guid);
			if (Directory.Exists(upload))
			{
				Directory.Delete(upload, true);
			}
			Directory.CreateDirectory(upload);
		}

		public bool Uploadin(string guid, string syncID, byte[] buffer, string fileName)
		{
			string file = Inside(UploadFolder(guid), fileName);
			if (file == null)
			{
				return false;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllBytes(file, buffer);
			return true;
		}

		public void EndUp(string guid, string syncID)
		{
			string release = Release(syncID);
			if (Directory.Exists(release))
			{
				Directory.Delete(release, true);
			}
			Directory.Move(UploadFolder(guid), release);
		}
	}
}
