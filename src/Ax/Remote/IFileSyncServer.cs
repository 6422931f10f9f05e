namespace Ax.Remote
{
	/// <summary>
	/// 文件同步更新服务端接口
	/// </summary>
	public interface IFileSyncServer : IServerObject
	{
		/// <summary>
		/// 获取主程序文件名
		/// </summary>
		string GetMainFile(string guid, string syncID);

		/// <summary>
		/// 获取主程序的参数
		/// </summary>
		string GetArgument(string guid, string syncID);

		/// <summary>
		/// 获取主程序版本号
		/// </summary>
		string GetVersion(string guid, string syncID);

		/// <summary>
		/// 获取文件列表，每项为“相对路径|时间;”
		/// </summary>
		string GetFileList(string guid, string syncID);

		/// <summary>
		/// 获取配置文件名
		/// </summary>
		string GetConfigFile(string guid, string syncID);

		/// <summary>
		/// 获取安装信息
		/// </summary>
		string GetSetupInfo(string guid, string syncID);

		/// <summary>
		/// 获取压缩后的产品信息
		/// </summary>
		byte[] GetProductInfo(string guid, string syncID);

		/// <summary>
		/// 获取压缩后的图标文件
		/// </summary>
		byte[] GetImage(string guid, string syncID);

		/// <summary>
		/// 下载压缩后的文件，失败时返回空字节
		/// </summary>
		byte[] DownloadFile(string guid, string fileName, string syncID);

		/// <summary>
		/// 开始上传
		/// </summary>
		void BeginUp(string guid, string syncID);

		/// <summary>
		/// 上传一个文件
		/// </summary>
		bool Uploadin(string guid, string syncID, byte[] buffer, string fileName);

		/// <summary>
		/// 结束上传
		/// </summary>
		void EndUp(string guid, string syncID);
	}
}
