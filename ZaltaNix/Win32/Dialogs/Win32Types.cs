using System;
using System.Runtime.InteropServices;

namespace ZaltaNix.Win32.Dialogs
{
	/// <summary>
	/// Win32 RECT; edges, not a size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}

	/// <summary>
	/// Win32 POINT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct POINT
	{
		public int X;
		public int Y;
	}

	/// <summary>
	/// Hook procedure of the common file dialog (LPOFNHOOKPROC).
	/// </summary>
	public delegate IntPtr OfnHookProc(IntPtr hWnd, UInt16 msg, Int32 wParam, IntPtr lParam);

	/// <summary>
	/// Win32 OPENFILENAME (Unicode). The whole layout is kept because Marshal.SizeOf gives lStructSize.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct OpenFileName
	{
		/// <summary>
		/// Size of the structure without pvReserved, dwReserved and FlagsEx (32-bit).
		/// </summary>
		public const int OPENFILENAME_SIZE_VERSION_400 = 76;

		public int lStructSize;
		public IntPtr hwndOwner;
		public IntPtr hInstance;
		public IntPtr lpstrFilter;
		public IntPtr lpstrCustomFilter;
		public int nMaxCustFilter;
		public int nFilterIndex;
		public IntPtr lpstrFile;
		public int nMaxFile;
		public IntPtr lpstrFileTitle;
		public int nMaxFileTitle;
		public IntPtr lpstrInitialDir;
		public IntPtr lpstrTitle;
		public int Flags;
		public short nFileOffset;
		public short nFileExtension;
		public IntPtr lpstrDefExt;
		public IntPtr lCustData;
		public OfnHookProc lpfnHook;
		public IntPtr lpTemplateName;
		public IntPtr pvReserved;
		public int dwReserved;
		public int FlagsEx;
	}

	/// <summary>
	/// Win32 NMHDR, the header of every WM_NOTIFY message.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NMHDR
	{
		public IntPtr hwndFrom;
		public IntPtr idFrom;
		public int code;
	}

	/// <summary>
	/// Win32 OFNOTIFY, sent with the CDN_* notifications.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct OfNotify
	{
		public NMHDR hdr;
		public IntPtr lpOFN;
		public IntPtr pszFile;
	}

	/// <summary>
	/// Win32 DLGTEMPLATE with empty menu, class and title: an empty child dialog for
	/// OFN_ENABLETEMPLATEHANDLE.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public class DlgTemplate
	{
		public int style = 0x40000000 /*WS_CHILD*/ | 0x04000000 /*WS_CLIPSIBLINGS*/ | 0x0004 /*DS_3DLOOK*/ | 0x0400 /*DS_CONTROL*/;
		public int extendedStyle = 0;
		public short numItems = 0;
		public short x = 0;
		public short y = 0;
		public short cx = 0;
		public short cy = 0;
		public short menu = 0;
		public short windowClass = 0;
		public short title = 0;
	}

	/// <summary>
	/// Common dialog flags.
	/// </summary>
	public static class COMDLG
	{
		public const int OFN_OVERWRITEPROMPT = 0x2;
		public const int OFN_ALLOWMULTISELECT = 0x200;
	}
}
