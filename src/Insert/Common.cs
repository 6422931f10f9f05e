/*
 * Helper for a product's install entries: registry reads and writes under LocalMachine, Windows
 * shortcuts through the IShellLinkW COM interface, and regasm registration through a hidden cmd
 * process. Key paths and value names come from Constants, with the product name appended as the
 * subkey. Most registry helpers swallow errors and return empty, false or nothing. RegionProduct
 * and CreateLink let exceptions reach the caller.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace Insert
{
	public static class Common
	{
		/// <summary>
        /// 获取注册表里的分区版本号
		/// </summary>
		/// <param name="productNameEnglish"></param>
		/// <param name="uninstallFile"></param>
		/// <returns></returns>
		public static string GetRegionVer(string productNameEnglish, out string uninstallFile)
		{
			string result = String.Empty;
			uninstallFile = String.Empty;
			RegistryKey rk;

			try
			{
				// A missing key makes OpenSubKey return null, so GetValue throws, and the catch
				// leaves both results empty. Missing values default to empty strings.
				rk = Registry.LocalMachine.OpenSubKey(Constants.REGEDIT_PRODUCT_KEY + productNameEnglish, false);
				result = rk.GetValue(Constants.INFO_NAME_PRODUCT_VERSION, String.Empty).ToString();
				uninstallFile = rk.GetValue(Constants.INFO_NAME_UNINSTALL, String.Empty).ToString();
				rk.Close();
			}
			catch
			{
			}

			return result;
		}

		/// <summary>
		/// 续写注册表里的分区版本号
		/// </summary>
		/// <param name="productNameEnglish"></param>
		/// <param name="productVersion"></param>
		/// <returns></returns>
		public static bool SetRegionVer(string productNameEnglish, string productVersion)
		{
			RegistryKey rk;

			try
			{
				// The key is opened, not created, so a missing key or no write access returns
				// false.
				rk = Registry.LocalMachine.OpenSubKey(Constants.REGEDIT_PRODUCT_KEY + productNameEnglish, true);
				rk.SetValue(Constants.INFO_NAME_PRODUCT_VERSION, productVersion);
				rk.Close();
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// 从注册表里去掉分区版本信息
		/// </summary>
		/// <param name="productNameEnglish"></param>
		public static void UnRegionProduct(string productNameEnglish)
		{
			try
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(Constants.REGEDIT_UNINSTALL_KEY, true);
				// Passing false means a missing subkey is not an error.
				rk.DeleteSubKey(productNameEnglish, false);
				rk.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// 向注册表里写入分区版本信息
		/// </summary>
		/// <param name="productNameEnglish"></param>
		/// <param name="icoFilePath"></param>
		/// <param name="uninstallPath"></param>
		/// <param name="productName"></param>
		/// <param name="productVersion"></param>
		/// <param name="companyName"></param>
		/// <param name="companyURL"></param>
		public static void RegionProduct(string productNameEnglish, string icoFilePath, string uninstallPath, string productName, string productVersion
			, string companyName, string companyURL)
		{
			// The product subkey is created under the uninstall key, and its values are then
			// written through REGEDIT_PRODUCT_KEY plus the same name. There is no try block, so
			// registry errors propagate.
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(Constants.REGEDIT_UNINSTALL_KEY, true);
			rk.CreateSubKey(productNameEnglish).Close();
			rk.Close();

			rk = Registry.LocalMachine.OpenSubKey(Constants.REGEDIT_PRODUCT_KEY + productNameEnglish, true);
			rk.SetValue(Constants.INFO_NAME_DISPLAY_ICON, icoFilePath);
			rk.SetValue(Constants.INFO_NAME_DISPLAY_NAME, productName);
			rk.SetValue(Constants.INFO_NAME_PRODUCT_VERSION, productVersion);
			rk.SetValue(Constants.INFO_NAME_PUBLISHER, companyName);
			rk.SetValue(Constants.INFO_NAME_UNINSTALL, uninstallPath);
			rk.SetValue(Constants.INFO_NAME_URL_UPDATE_INFO, companyURL);
			rk.Close();
		}

		/// <summary>
		/// 创建IShellLinkW对象的实例
		/// </summary>
		/// <param name="tagFile"></param>
		/// <param name="args"></param>
		/// <param name="linkFileNames"></param>
		public static void CreateLink(string tagFile, string args, string[] linkFileNames)
		{
			// The working directory is the target's folder. A target without a backslash makes
			// LastIndexOf return -1, and Substring then throws.
			string workDir = tagFile.Substring(0, tagFile.LastIndexOf('\\'));
			ShellLinkInterop.IShellLinkW isl = ShellLinkInterop.CreateLinkInterface();

			//设定快捷方式的属性
			Marshal.ThrowExceptionForHR(isl.SetPath(tagFile));
			// ThrowExceptionForHR throws for a failing HRESULT, so any failed property stops
			// before a shortcut is saved.
			Marshal.ThrowExceptionForHR(isl.SetArguments(args));
			Marshal.ThrowExceptionForHR(isl.SetWorkingDirectory(workDir));

			//在需要为产品快捷方式的文件夹里创建一个快捷方式
			foreach (string linkFileName in linkFileNames)
			{
				// Each shortcut's folder is created if needed. The same link object is saved once
				// per name, with the .lnk extension appended.
				string parentDir = linkFileName.Substring(0, linkFileName.LastIndexOf('\\'));
				if (!Directory.Exists(parentDir))
				{
					Directory.CreateDirectory(parentDir);
				}
				Marshal.ThrowExceptionForHR(((ShellLinkInterop.IPersistFile)isl).Save(linkFileName + Constants.SUPPORT_FILE_EXTENSION_NAME_LNK, true));
			}
		}

		/// <summary>
		/// 注册COM + Server
		/// </summary>
		/// <param name="serverFile"></param>
		public static void RegServer(string serverFile)
		{
			// The command is run through cmd, so regasm is resolved by cmd's normal program
			// search.
			RunCmd("regasm \"" + serverFile + "\" /codebase");
		}

		/// <summary>
		/// 卸载COM + Server
		/// </summary>
		/// <param name="serverFile"></param>
		public static void UnRegServer(string serverFile)
		{
			RunCmd("regasm \"" + serverFile + "\" /u");
		}

		/// <summary>
		/// 运行cmd命令
		/// </summary>
		/// <param name="cmdLine"></param>
		/// <returns></returns>
		private static string RunCmd(string cmdLine)
		{
			// The command and "exit" are written to a hidden cmd's standard input. The method
			// waits at most 60000 ms (60 seconds) for exit and then reads all output.
			Process myPro = new Process();
			myPro.StartInfo.FileName = "cmd.exe";
			myPro.StartInfo.UseShellExecute = false;
			myPro.StartInfo.RedirectStandardInput = true;
			myPro.StartInfo.RedirectStandardOutput = true;
			myPro.StartInfo.CreateNoWindow = true;
			myPro.Start();
			myPro.StandardInput.WriteLine(cmdLine);
			myPro.StandardInput.WriteLine("exit");
			myPro.WaitForExit(60000);
			string resStr = myPro.StandardOutput.ReadToEnd();
			myPro.Close();

			return resStr;
		}
	}
}
