using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GarroLio;
using Quarevel.Utils;

namespace ZaltaNix.Win32.Dialogs
{
	/// <summary>
	/// The enhanced version of the save file dialog that provides for the following features:
	/// 1) User specified custom controls as children of the dialog controls.
	/// </summary>	
    public class SaveFileDialogCustom
    {
        #region Save File Dialog Custom Implementation

        #region CTOR

        /// <summary>
        /// SaveFileDialogCustom ctor. Encapsulates the Windows Common Dialog API and is usable from
        /// managed code.
        /// </summary>
        /// <param name="defaultExtension">The default file extension to use if the user doesnt specify one in their filename</param>
        /// <param name="fileName">The initial filename to present to the user</param>
        /// <param name="filter">A filter string that determines what file types should be shown in the file type combo</param>
        /// <param name="userControl">A user supplied Control that will be added to the Windows common dialog UI</param>
        public SaveFileDialogCustom(string defaultExtension, string fileName, string filter, Control userControl)
        {
            isW98 = RegistryAccess.IsWindows98Like;
            // The save dialog asks before overwriting and allows only one file, because
            // OFN_ALLOWMULTISELECT is absent.
            flags = COMDLG.OFN_OVERWRITEPROMPT | 0x4 /*OFN_HIDEREADONLY*/ | 0x20 /*OFN_ENABLEHOOK*/ | 0x80 /*OFN_ENABLETEMPLATEHANDLE*/ | 0x80000 /*OFN_EXPLORER*/ | 0x800000 /*OFN_ENABLESIZING*/;

            _fileNameBuffer = Marshal.AllocCoTaskMem(MAX_FILENAME_BUF);
            _fileTitleBuffer = Marshal.AllocCoTaskMem(MAX_FILETITLE_BUF);

            byte[] buf = new byte[MAX_FILENAME_BUF + 1];
            int i;
            for (i = 0; i < MAX_FILENAME_BUF + 1; i++)
            {
                buf[i] = 0;
            }

            Marshal.Copy(buf, 0, _fileNameBuffer, MAX_FILENAME_BUF);
            Marshal.Copy(buf, 0, _fileTitleBuffer, MAX_FILETITLE_BUF);

            _ipTemplate = this.BuildDialogTemplate();

            // As in the open dialog, Windows98-like systems use the older structure size and the
            // ANSI filter.
            _ofn.lStructSize = isW98 ? OpenFileName.OPENFILENAME_SIZE_VERSION_400 : Marshal.SizeOf(_ofn);
            _ofn.lpstrFile = _fileNameBuffer;
            // nMaxFile and nMaxFileTitle count characters, two bytes each in Unicode mode.
            _ofn.nMaxFile = isW98 ? MAX_FILENAME_BUF : MAX_FILENAME_BUF / 2;
            _ofn.lpstrDefExt = isW98 ? Marshal.StringToCoTaskMemAnsi(defaultExtension) : Marshal.StringToCoTaskMemUni(defaultExtension);
            _ofn.lpstrFileTitle = _fileTitleBuffer;
            _ofn.nMaxFileTitle = isW98 ? MAX_FILETITLE_BUF : MAX_FILETITLE_BUF / 2;
            _ofn.lpstrFilter = isW98 ? Marshal.StringToCoTaskMemAnsi(filter) : Marshal.StringToCoTaskMemUni(filter);
            _ofn.hInstance = _ipTemplate;
            // The hook delegate stays referenced through _ofn while the dialog runs.
            _ofn.lpfnHook = new OfnHookProc(MyHookProc);

            byte[] tbuf = null;
            if (isW98)
            {
                ASCIIEncoding asciiEncode = new ASCIIEncoding();
                tbuf = asciiEncode.GetBytes(fileName);
            }
            else
            {
                UnicodeEncoding unicodeEncode = new UnicodeEncoding();
                tbuf = unicodeEncode.GetBytes(fileName);
            }

            // The initial name relies on the zeroed buffer for its terminator.
            Marshal.Copy(tbuf, 0, _fileNameBuffer, tbuf.Length);

            _userControl = userControl;
        }

        // this is with us if we fail to call Dispose manually
        ~SaveFileDialogCustom()
        {
            this.Dispose(false);
        }
        #endregion

        #region PUBLIC METHODS

        public delegate void SelectionChangedHandler(string path);

        /// <summary>
        /// sets the owner of this file dialog; if this is not set, the resulting dialog will be
        /// a top level window
        /// </summary>
        /// <param name="owner">owning form's window handle or hWnd</param>
        public void SetOwner(IntPtr owner)
        {
            this._ofn.hwndOwner = owner;
        }

        /// <summary>
        /// internal display method. Marshalls the call to the DLL and returns the results.
        /// </summary>
        private bool GetSaveFileName()
        {

            // Without comdlg32 (Mono) a managed stand-in shows the dialog with the same user control.
            if (!CommonFileDialog.IsNativeAvailable)
            {
                return CommonFileDialog.Show(ref _ofn, _userControl, true, null);
            }

            if (!isW98)
            {
                return NativeMethods.GetSaveFileName(ref _ofn);
            }
            else
            {
                return NativeMethods.GetSaveFileNameA(ref _ofn);
            }
        }

        /// <summary>
        /// Show the save dialog with optionally chosen parenting window.
        /// </summary>
        /// <param name="parentControl">The Control object to use as the owner of this dialog</param>
        public bool Show(Control parentControl)
        {
            // The flags are applied on each show.
            this._ofn.Flags = this.flags;

            if (parentControl != null)
            {
                this.SetOwner(parentControl.Handle);
            }

            return this.GetSaveFileName();
        }

        /// <summary>
        /// Show the save dialog first looking for a parenting window.
        /// </summary>
        public bool Show()
        {
            return this.Show(null);
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Builds the pseudo dialog template used by the API to handle creation of our custom
        /// subdialog box.
        /// </summary>
        private IntPtr BuildDialogTemplate()
        {
            // get some memory to push into unmanaged world...
            DlgTemplate dlgTemplate = new DlgTemplate();
            IntPtr template = Marshal.AllocCoTaskMem(Marshal.SizeOf(dlgTemplate));
            Marshal.StructureToPtr(dlgTemplate, template, true);
            return template;
        }

        /// <summary>
        /// The hook receives messages for the hidden child template. Only WM_INITDIALOG does any
        /// work.
        /// </summary>
        public IntPtr MyHookProc(IntPtr hWnd, UInt16 msg, Int32 wParam, IntPtr lParam)
        {
            if (hWnd == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            switch (msg)
            {
                case 0x0110 /*WM_INITDIALOG*/:
                    {
                        // reparent usercontrol from the hidden custom dialog to the a visible window
                        IntPtr w = NativeMethods.GetParent(hWnd);

                        // Unlike the open dialog, there is no null check here, so a user control
                        // is required.
                        NativeMethods.SetParent(_userControl.Handle, w);

                        // reparenting is not enough to make the control responsive to user input.
                        // we need to resize and move the dialog controls to make more room to display.
                        this.FindAndResizePanels(hWnd);

                        return IntPtr.Zero;
                    }

                case 0x0005 /*WM_PAINT*/:
                    {
                        return IntPtr.Zero;
                    }

                case 0x004E /*WM_NOTIFY*/:
                    {
                        OfNotify ofn = (OfNotify)Marshal.PtrToStructure(lParam, typeof(OfNotify));


                        // The notification code is read but no notification is handled.
                        ushort notifyCode = (ushort)ofn.hdr.code;

                        return IntPtr.Zero;
                    }

            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Only a SavePanelControl lays out its export elements. Any other control is left as is.
        /// </summary>
        private void LayoutInnerControl(RECT favRect, RECT comboRect)
        {
            SavePanelControl spc = _userControl as SavePanelControl;
            if (spc != null)
            {
                spc.LayoutExportControlElements(NativeMethods.RectangleFromNative(favRect), NativeMethods.RectangleFromNative(comboRect));
            }
            
            return;
        }

        private RECT GetRectangle(POINT tl, POINT br)
        {
            RECT rect = new RECT();
            rect.left = tl.X;
            rect.right = br.X;
            rect.top = tl.Y;
            rect.bottom = br.Y;

            return rect;
        }

        private POINT GetScreenToClient(IntPtr hWndParent, POINT point)
        {
            NativeMethods.ScreenToClient(hWndParent, ref point);

            return point;
        }

        /// <summary>
        /// Both corners are converted, so the rectangle keeps its size in client coordinates.
        /// </summary>
        private RECT GetScreenToClient(IntPtr hWndParent, RECT rect)
        {
            POINT topLeft = new POINT();
            topLeft.X = rect.left;
            topLeft.Y = rect.top;

            POINT botRight = new POINT();
            botRight.X = rect.right;
            botRight.Y = rect.bottom;

            NativeMethods.ScreenToClient(hWndParent, ref topLeft);
            NativeMethods.ScreenToClient(hWndParent, ref botRight);

            return GetRectangle(topLeft, botRight);
        }

        /// <summary>
        /// This overload passes the favorites rectangle in screen coordinates, not client ones.
        /// </summary>
        private void LayoutInnerControl(IntPtr hWnd)
        {
            IntPtr hwndDialog = NativeMethods.GetParent(hWnd);
            IntPtr hwndFileTypeLabel = NativeMethods.GetDlgItem(hwndDialog, CONTENT_LABEL_FILESOFTYPE);
            IntPtr hwndFileTypeCombo = NativeMethods.GetDlgItem(hwndDialog, CONTENT_COMBO_FILESOFTYPE);
            IntPtr hwndFavorites = NativeMethods.GetDlgItem(hwndDialog, CONTENT_FAVORITES);

            RECT rnLabel = new RECT();
            NativeMethods.GetWindowRect(hwndFileTypeLabel, ref rnLabel);

            RECT rnfav = new RECT();
            NativeMethods.GetWindowRect(hwndFavorites, ref rnfav);

            RECT rncombo = new RECT();
            NativeMethods.GetWindowRect(hwndFileTypeCombo, ref rncombo);

            LayoutInnerControl(rnfav, rncombo);
        }

        #region INNER_AND_OUTER_CONTROL_LAYOUTS
        // place the user control below the file type label and enlarge the dialog to hold it
        private void FindAndResizePanels(IntPtr hWnd)
        {
            // locate the dialogs handles anew
            IntPtr hwndDialog = NativeMethods.GetParent(hWnd);
            IntPtr hwndFileTypeLabel = NativeMethods.GetDlgItem(hwndDialog, CONTENT_LABEL_FILESOFTYPE);
            IntPtr hwndFileTypeCombo = NativeMethods.GetDlgItem(hwndDialog, CONTENT_COMBO_FILESOFTYPE);
            IntPtr hwndFavorites = NativeMethods.GetDlgItem(hwndDialog, CONTENT_FAVORITES);

            RECT parentRect = new RECT();
            // The window rectangle: SetWindowPos takes the dialog's screen position and outer size.
            NativeMethods.GetWindowRect(hwndDialog, ref parentRect);
            RECT rnLabel = new RECT();
            NativeMethods.GetWindowRect(hwndFileTypeLabel, ref rnLabel);
            RECT rnfav = new RECT();
            NativeMethods.GetWindowRect(hwndFavorites, ref rnfav);
            RECT rncombo = new RECT();
            NativeMethods.GetWindowRect(hwndFileTypeCombo, ref rncombo);


            POINT point = new POINT();

            point.X = rnLabel.left;
            point.Y = rnLabel.bottom + ControlSpacing;
            NativeMethods.ScreenToClient(hwndDialog, ref point);

            // lay out the panel's elements against the file type label and combo
            LayoutInnerControl(GetScreenToClient(hwndDialog, rnLabel), GetScreenToClient(hwndDialog, rncombo));

            // size our dialog control
            _userControl.Parent = null;
            NativeMethods.SetParent(_userControl.Handle, hwndDialog);
            NativeMethods.SetWindowPos(_userControl.Handle, hwndDialog, point.X, point.Y, _userControl.Width, _userControl.Height, 0x0004 /*SWP_NOZORDER*/);

            // a hack to stretch the dialog when Vista is being used.
            parentRect.right += RegistryAccess.IsVista ? 10 : 0;

            SavePanelControl spc = _userControl as SavePanelControl;
            int SAVE_PANELS = _userControl.Height * 2;
            // The first assignment is overwritten. The growth is a fixed 80 for a big panel,
            // otherwise 54, regardless of the control height.
            SAVE_PANELS  = spc != null && spc.IsBig ? 80 : 54;

            // The growth is scaled for DPI. For example, 54 at a ratio of 1.5 becomes 81.
            SAVE_PANELS = (int) (SAVE_PANELS * GraphicsUtils.DpiRatioY);
            
            // finally, resize the parent dialog...
            NativeMethods.SetWindowPos(hwndDialog, IntPtr.Zero, parentRect.left, parentRect.top, parentRect.right - parentRect.left + ControlSpacing, parentRect.bottom - parentRect.top + SAVE_PANELS + ControlSpacing, 0x0004 /*SWP_NOZORDER*/);
        }
        #endregion INNER_AND_OUTER_CONTROL_LAYOUTS
        /// <summary>
        /// List of selected file names (or single filename if multiselect set to false).
        /// </summary>
        public string[] FileNames
        {
            get
            {
                ArrayList filenames = new ArrayList();
                // The buffer layout is the same null-separated list as in the open dialog.
                for (int i = 0, start = 0; i < MAX_FILENAME_BUF; ++i)
                {
                    if ((Marshal.ReadByte(this._fileNameBuffer, i) == 0) && this.isW98)
                    {
                        unsafe
                        {
                            filenames.Add(new string((sbyte*)_fileNameBuffer.ToPointer(),
                            start, i - start));
                        }
                        start = i + 1;
                        if (start < MAX_FILENAME_BUF && Marshal.ReadByte(this._fileNameBuffer, start) == 0 && this.isW98)
                        {
                            break;
                        }
                    }
                    else if ((Marshal.ReadInt16(this._fileNameBuffer, i * 2) == 0) && !this.isW98)
                    {
                        unsafe
                        {
                            filenames.Add(new string((Char*)_fileNameBuffer.ToPointer(),
                            start, i - start));
                        }
                        start = i + 1;
                        if (start < MAX_FILENAME_BUF && Marshal.ReadInt16(this._fileNameBuffer, start * 2) == 0 && !this.isW98)
                        {
                            break;
                        }
                    }
                }

                // Entries are returned as parsed, without joining a folder to the names.
                return (string[])filenames.ToArray(typeof(string));
            }
        }

        /// <summary>
        /// The selected path represented as a string
        /// </summary>
        public string SelectedPath
        {
            get
            {
                if (!this.isW98) return Marshal.PtrToStringUni(this._fileNameBuffer);
                else return Marshal.PtrToStringAnsi(this._fileNameBuffer);
            }
            set
            {
                string path = (value ?? string.Empty) + "\0";
                byte[] bytes = isW98 ? Encoding.Default.GetBytes(path) : Encoding.Unicode.GetBytes(path);
                // Bytes beyond the buffer size are dropped, so the terminator is lost for overlong
                // paths.
                Marshal.Copy(bytes, 0, this._fileNameBuffer, Math.Min(bytes.Length, MAX_FILENAME_BUF));
            }
        }

        /// <summary>
        /// The initial path of the Dialog
        /// </summary>
        public string InitialPath
        {
            get { return isW98 ? Marshal.PtrToStringAnsi(this._ofn.lpstrInitialDir) : Marshal.PtrToStringUni(this._ofn.lpstrInitialDir); }
            set { this._ofn.lpstrInitialDir = isW98 ? Marshal.StringToCoTaskMemAnsi(value) : Marshal.StringToCoTaskMemUni(value); }
        }

        /// <summary>
        /// The filter string
        /// </summary>
        /// <remarks>
        /// The format of the string should reflect the standard Win32 way of specifying a filter
        /// Example:
        ///     string filters = "Graphics Interchange Format (*.gif)\0*.gif\0" + "Joint Photographic Experts Group (*.jpg)\0*.jpg\0" + "Tagged Image File Format (*.tif)\0*.tif\0" + "Photoshop (*.psd)\0*.psd\0";
        /// </remarks>
        public string Filter
        {
            get { return isW98 ? Marshal.PtrToStringAnsi(this._ofn.lpstrFilter) : Marshal.PtrToStringUni(this._ofn.lpstrFilter); }
            // The getter stops at the first embedded null and returns only the first description.
            set { this._ofn.lpstrFilter = isW98 ? Marshal.StringToCoTaskMemAnsi(value) : Marshal.StringToCoTaskMemUni(value); }
        }

        /// <summary>
        /// The default extension to use when the user omits it in the file text box field
        /// </summary>
        public string DefaultExtension
        {
            get { return isW98 ? Marshal.PtrToStringAnsi(this._ofn.lpstrDefExt) : Marshal.PtrToStringUni(this._ofn.lpstrDefExt); }
            set { this._ofn.lpstrDefExt = isW98 ? Marshal.StringToCoTaskMemAnsi(value) : Marshal.StringToCoTaskMemUni(value); }
        }

        /// <summary>
        /// Releases the native resources used by this custom dialog.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Cleanup our native stuff if the finalizer runs
        /// </summary>
        /// <param name="disposing">true if this instance is being explicitly disposed, false if the GC mechanika is releasing us.</param>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                // if we are here, then someone called
                // Dispose explicitly and we dont need the finalizer anymore...
                GC.SuppressFinalize(this);
            }

            Marshal.FreeCoTaskMem(this._fileNameBuffer);
            Marshal.FreeCoTaskMem(this._fileTitleBuffer);
            Marshal.FreeCoTaskMem(this._ipTemplate);
            // Cleared so that a second Dispose frees nothing twice.
            this._fileNameBuffer = this._fileTitleBuffer = this._ipTemplate = IntPtr.Zero;

            // This disposes the caller's control, and it must not be null. Only an explicit
            // Dispose does it: the finalizer thread must not destroy a window.
            if (disposing)
            {
                this._userControl.Dispose();
            }
        }

        public int FilterIndex
        {
            // The index is passed straight to nFilterIndex, where 1 is the first filter pair.
            get { return _ofn.nFilterIndex; }
            set { _ofn.nFilterIndex = value; }
        }
        #endregion
        #endregion

        #region CONSTANTS

        private const int MAX_PATH = 256;
        private const int MAX_FILENAME_BUF = 8448;
        private const int MAX_FILETITLE_BUF = 336;

        // dlg item ids of standard controls in the WIN32 common file dialog,
        // right from the include file.
        private const int CONTENT_PANEL_FILES = 0x461;
        private const int CONTENT_LABEL_FILESOFTYPE = 0x441;
        private const int CONTENT_COMBO_FILESOFTYPE = 0x470;
        private const int CONTENT_FAVORITES = 0x4A0;

        // dlg ids for OK and Cancel buttons
        private const int CONTENT_BUTTON_OK = 0x001;
        private const int CONTENT_BUTTON_CANCEL = 0x002;

        private const int ControlSpacing = 8;

        private const int _PANEL_GAP_FACTOR = 3;

        #endregion

        #region MEMBERS

        private IntPtr _fileNameBuffer;
        private IntPtr _fileTitleBuffer;
        private OpenFileName _ofn; // managed class that represents the OPENFILETYPE structure

        // the user control that is passed in to hold the various UI elements
        protected Control _userControl;
        private IntPtr _ipTemplate;
        protected int flags;
        private Boolean isW98;

        #endregion
    }
}
