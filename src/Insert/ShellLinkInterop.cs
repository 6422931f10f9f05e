/*
 * Declares what managed code needs to build Windows shortcut files through the shell's COM
 * ShellLink object. CreateLinkInterface activates the coclass by its CLSID and hands it back as
 * IShellLinkW, where the target and other shortcut properties are set. The same object, cast to
 * IPersistFile, writes the .lnk file through Save. Every method is marked PreserveSig, so a
 * failure comes back as an HRESULT int rather than an exception, and the caller must check it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Insert
{
	/// <summary>
	/// Windows 外壳快捷方式（ShellLink）COM 对象的互操作声明
	/// </summary>
	public static class ShellLinkInterop
	{
		/// <summary>
		/// IShellLinkW 接口，方法按虚表顺序声明到 SetPath
		/// </summary>
		[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IShellLinkW
		{
			/// <summary>
			/// COM calls go by vtable slot, so these members must keep exactly this order: removing
			/// or reordering any entry shifts later calls, SetPath included, onto the wrong native
			/// method. Getters fill a caller-supplied StringBuilder whose capacity must cover cch
			/// characters.
			/// </summary>
			[PreserveSig] int GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
			[PreserveSig] int GetIDList(out IntPtr ppidl);
			[PreserveSig] int SetIDList(IntPtr pidl);
			[PreserveSig] int GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
			[PreserveSig] int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
			[PreserveSig] int GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
			[PreserveSig] int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
			[PreserveSig] int GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
			[PreserveSig] int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
			[PreserveSig] int GetHotkey(out ushort pwHotkey);
			[PreserveSig] int SetHotkey(ushort wHotkey);
			[PreserveSig] int GetShowCmd(out int piShowCmd);
			[PreserveSig] int SetShowCmd(int iShowCmd);
			[PreserveSig] int GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
			[PreserveSig] int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
			[PreserveSig] int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
			[PreserveSig] int Resolve(IntPtr hwnd, uint fFlags);
			[PreserveSig] int SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
		}

		/// <summary>
		/// IPersistFile 接口，Save 返回 HRESULT
		/// </summary>
		[ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IPersistFile
		{
			/// <summary>
			/// GetClassID comes from the base IPersist and must stay first for the same slot
			/// reason; Save with fRemember true makes the written file the object's current file.
			/// </summary>
			[PreserveSig] int GetClassID(out Guid pClassID);
			[PreserveSig] int IsDirty();
			[PreserveSig] int Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
			[PreserveSig] int Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
		}

		/// <summary>
		/// 创建 ShellLink COM 对象的实例
		/// </summary>
		/// <returns></returns>
		public static IShellLinkW CreateLinkInterface()
		{
			Type shellLinkType = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"));
			// The cast queries the COM object for the interface GUID declared on IShellLinkW and
			// throws InvalidCastException if the object does not expose it.
			return (IShellLinkW)Activator.CreateInstance(shellLinkType);
		}
	}
}
