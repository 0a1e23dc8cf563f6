/*
 * Declares static P/Invoke entry points into user32 and comdlg32, enums for show-window and
 * scroll-bar codes, and converters from native geometry to System.Drawing types. The file dialog
 * classes call GetOpenFileName or GetSaveFileName (or their ANSI forms) to run the dialog,
 * SendMessage to read the current path, and GetParent, GetWindowRect, ScreenToClient and
 * SetWindowPos to move a user control into the dialog and enlarge it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GarroLio;
using Quarevel.Utils;

namespace ZaltaNix.Win32.Dialogs
{
	/// <summary>
	/// The stripped down and cleaned up default native interface for WIN32.
	/// </summary>
	public class NativeMethods
	{
		/*
		* Common Useful Windows API calls.
		*/
		#region CALLS

        [DllImport("User32.dll", EntryPoint = "GetDlgItem", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetDlgItem(IntPtr hWndDlg, short Id);

        [DllImport("User32.dll", EntryPoint = "GetParent", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Returns the previous parent, or IntPtr.Zero on failure.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SetParent", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// The StringBuilder is marshalled as a writable UTF-16 buffer, and wParam gives its
        /// capacity in characters.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        internal static extern uint SendMessage(IntPtr hWnd, uint msg, uint wParam, StringBuilder buffer);

        // The ANSI call fills the Unicode buffer with packed bytes; OpenFileDialog.GetStringBuilderAsAnsi reads them.
        [DllImport("User32.dll", EntryPoint = "SendMessageA", CharSet = CharSet.Unicode)]
        internal static extern uint SendMessageA(IntPtr hWnd, uint msg, uint wParam, StringBuilder buffer);

        /// <summary>
        /// Fills rc with the outer bounds in screen coordinates, so results must go through
        /// ScreenToClient before placing a child window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowRect(IntPtr hWnd, ref RECT rc);

        /// <summary>
        /// Client coordinates, so left and top are always 0.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClientRect", CharSet = CharSet.Unicode)]
        internal static extern int GetClientRect(IntPtr hWnd, ref RECT rc);

        /// <summary>
        /// Converts pt in place, from screen coordinates to the client area of hWnd.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ScreenToClient", CharSet = CharSet.Unicode)]
        internal static extern bool ScreenToClient(IntPtr hWnd, ref POINT pt);

        [DllImport("user32.dll", EntryPoint = "MoveWindow", CharSet = CharSet.Unicode)]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int Width, int Height, bool repaint);

        /// <summary>
        /// When uFlags includes SWP_NOZORDER (0x0004), hWndInsertAfter is ignored.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos", CharSet = CharSet.Unicode)]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("ComDlg32.dll", EntryPoint = "GetOpenFileName", CharSet = CharSet.Unicode)]
        internal static extern bool GetOpenFileName(ref OpenFileName ofn);

        /// <summary>
        /// The string fields of OpenFileName are raw pointers, so this CharSet does not change
        /// them; the caller must fill them with ANSI strings.
        /// </summary>
        [DllImport("ComDlg32.dll", EntryPoint = "GetOpenFileNameA", CharSet = CharSet.Unicode)]
        internal static extern bool GetOpenFileNameA(ref OpenFileName ofn);

        [DllImport("ComDlg32.dll", EntryPoint = "GetSaveFileName", CharSet = CharSet.Unicode)]
        internal static extern bool GetSaveFileName(ref OpenFileName ofn);

        [DllImport("ComDlg32.dll", EntryPoint = "GetSaveFileNameA", CharSet = CharSet.Unicode)]
        internal static extern bool GetSaveFileNameA(ref OpenFileName ofn);


        /// <summary>
        /// Returns 0 when the last common dialog call ended without an error, for example on
        /// Cancel.
        /// </summary>
        [DllImport("ComDlg32.dll", EntryPoint = "CommDlgExtendedError", CharSet = CharSet.Unicode)]
        internal static extern int CommDlgExtendedError();
        #endregion

        #region "USER32 DLL Imports"

        /// <summary>
        /// Returns whether the window was visible before the call, not whether the call succeeded.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(
            IntPtr hWnd, // handle to window
            WindowShowStyle nCmdShow // show state
            );

        /// <summary>
        /// wBar takes a ScrollBarConstants value cast to int.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        #endregion

        #region "Constants"

        public enum WindowShowStyle : uint
        {
            Hide = 0,
            ShowNormal = 1,
            ShowMinimized = 2,
            ShowMaximized = 3,
            /// <summary>
            /// Shares value 3 with ShowMaximized, so both names send the same command.
            /// </summary>
            Maximize = 3,
            ShowNormalNoActivate = 4,
            Show = 5,
            Minimize = 6,
            ShowMinNoActivate = 7,
            ShowNoActivate = 8,
            Restore = 9,
            ShowDefault = 10,
            ForceMinimized = 11
        }

        public enum ScrollBarConstants : int
        {
            SB_HORZ = 0,
            SB_VERT = 1,
            SB_CTL = 2,
            SB_BOTH = 3
        }

        #endregion

        #region helper methods for System.Drawing.* <-> native conversions

        internal static Rectangle RectangleFromNative(RECT native)
        {
            // Converts edge coordinates to a size: left 10, right 110 gives width 100.
            return new Rectangle(native.left, native.top, native.right - native.left, native.bottom - native.top);
        }

        internal static Point PointFromNative(System.Drawing.Point native)
        {
            // Copies X and Y into a new Point.
            return new Point(native.X, native.Y);
        }

        #endregion
    }
}
