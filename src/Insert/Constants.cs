namespace Insert
{
	/// <summary>
	/// 安装程序与更新程序共用的常量
	/// </summary>
	public static class Constants
	{
		/// <summary>
		/// 注册表里的卸载信息键
		/// </summary>
		public const string REGEDIT_UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

		/// <summary>
		/// 注册表里的产品键的前缀
		/// </summary>
		public const string REGEDIT_PRODUCT_KEY = REGEDIT_UNINSTALL_KEY + @"\";

		public const string INFO_NAME_DISPLAY_ICON = "DisplayIcon";
		public const string INFO_NAME_DISPLAY_NAME = "DisplayName";
		public const string INFO_NAME_PRODUCT_VERSION = "DisplayVersion";
		public const string INFO_NAME_PUBLISHER = "Publisher";
		public const string INFO_NAME_UNINSTALL = "UninstallString";
		public const string INFO_NAME_URL_UPDATE_INFO = "URLUpdateInfo";

		/// <summary>
		/// 快捷方式文件的扩展名
		/// </summary>
		public const string SUPPORT_FILE_EXTENSION_NAME_LNK = ".lnk";

		/// <summary>
		/// 程序目录里的命令文件
		/// </summary>
		public const string FILE_NAME_CMD = "Insert.cmd";

		/// <summary>
		/// 程序目录里的加密配置文件
		/// </summary>
		public const string FILE_NAME_SETTING = "Setting.dat";

		/// <summary>
		/// 程序目录里的公司图片
		/// </summary>
		public const string FILE_NAME_COMPANY_BMP = "Company.bmp";

		/// <summary>
		/// 配置文件的加密密钥
		/// </summary>
		public const string ENCR_DECR_KEY = "AxInsert";
	}
}
