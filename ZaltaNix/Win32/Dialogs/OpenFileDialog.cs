using System;
using System.Collections;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GarroLio;
using Quarevel.Utils;
using ZaltaNix.Win32.Dialogs;

namespace ZaltaNix.Win32.Dialogs
{
	/// <summary>
	/// The enhanced version of the OpenFileDialog that provides for the following features:
	/// 1) User specified custom controls as children of the dialog controls.
	/// </summary>
	public class OpenFileDialog: IDisposable
	{
		#region Open File Dialog Custom Implementation

		#region CTOR

		/// <summary>
		/// OpenFileDialog ctor. Encapsulates the Windows Common Dialog API and is usable from
		/// managed code.
		/// </summary>
		/// <param name="defaultExtension">The default file extension to use if the user doesnt specify one in their filename</param>
		/// <param name="fileName">The initial filename to present to the user</param>
        /// <param name="filter">A filter string that determines what file types should be shown in the file type combo</param>
        /// <param name="userControl">A user supplied Control that will be added to the Windows common dialog UI</param>
		public OpenFileDialog(string defaultExtension, string fileName, string filter, Control userControl)
		{
            isW98 = RegistryAccess.IsWindows98Like;
            // The hook and template-handle flags make the dialog create the hidden child template
            // and route its messages to MyHookProc. Explorer style is needed so CDN_*
            // notifications arrive as WM_NOTIFY.
            flags = 0x4 /*OFN_HIDEREADONLY*/ | 0x20 /*OFN_ENABLEHOOK*/ | 0x80 /*OFN_ENABLETEMPLATEHANDLE*/ | COMDLG.OFN_ALLOWMULTISELECT | 0x80000 /*OFN_EXPLORER*/ | 0x800000 /*OFN_ENABLESIZING*/;

            // Both buffers are freed only in Dispose.
            _fileNameBuffer = Marshal.AllocCoTaskMem(MAX_FILENAME_BUF);
            _fileTitleBuffer = Marshal.AllocCoTaskMem(MAX_FILETITLE_BUF);

            // The buffers are zeroed so that an unwritten file name reads as an empty,
            // double-null-terminated list.
            byte[] buf = new byte[MAX_FILENAME_BUF + 1];
            int i;
            for (i = 0; i < MAX_FILENAME_BUF + 1; i++)
            {
                buf[i] = 0;
            }

            Marshal.Copy(buf, 0, _fileNameBuffer, MAX_FILENAME_BUF);
            Marshal.Copy(buf, 0, _fileTitleBuffer, MAX_FILETITLE_BUF);			

			_ipTemplate = this.BuildDialogTemplate();

            // Windows98-like systems get the older, shorter structure size. Everywhere else the
            // full marshalled size is used.
            _ofn.lStructSize = isW98 ? OpenFileName.OPENFILENAME_SIZE_VERSION_400 : Marshal.SizeOf(_ofn);
			_ofn.lpstrFile = _fileNameBuffer;
			// nMaxFile and nMaxFileTitle count characters, two bytes each in Unicode mode.
			_ofn.nMaxFile = isW98 ? MAX_FILENAME_BUF : MAX_FILENAME_BUF / 2;
			_ofn.lpstrDefExt = isW98 ? Marshal.StringToCoTaskMemAnsi(defaultExtension) : Marshal.StringToCoTaskMemUni(defaultExtension);
			_ofn.lpstrFileTitle = _fileTitleBuffer;
			_ofn.nMaxFileTitle = isW98 ? MAX_FILETITLE_BUF : MAX_FILETITLE_BUF / 2;
            // The filter encoding must match the entry point chosen in GetOpenFileName: ANSI for
            // the A variant, Unicode otherwise.
            _ofn.lpstrFilter = isW98 ? Marshal.StringToCoTaskMemAnsi(filter) : Marshal.StringToCoTaskMemUni(filter);
            _ofn.hInstance = _ipTemplate;
            // The hook delegate is held in _ofn, which keeps it referenced for the lifetime of
            // this instance while native code calls it.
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

            // No terminator is written here. The name ends where the zeroed buffer begins.
            Marshal.Copy(tbuf, 0, _fileNameBuffer, tbuf.Length);
                            
			_userControl = userControl;
		}

		// this is with us if we fail to call Dispose manually
		~OpenFileDialog()
		{
			this.Dispose(false);
		}
		#endregion

		#region PUBLIC METHODS

        public delegate void SelectionChangedHandler(string path);

        /// <summary>
        /// The accessors are synchronized so handlers can be added or removed from another thread
        /// without losing one.
        /// </summary>
        public event SelectionChangedHandler SelectionChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.onSelectionChanged += value; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.onSelectionChanged -= value; }
        } 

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
		private bool GetOpenFileName()
		{

            // Without comdlg32 (Mono) a managed stand-in shows the dialog; its selections reach SelectionChanged.
            if (!CommonFileDialog.IsNativeAvailable)
            {
                return CommonFileDialog.Show(ref _ofn, _userControl, false, delegate(string path) { if (onSelectionChanged != null) onSelectionChanged(path); });
            }

            if (!isW98)
            {
                return NativeMethods.GetOpenFileName(ref _ofn);
            }
            else
            {
                return NativeMethods.GetOpenFileNameA(ref _ofn);
            }
		}

		/// <summary>
		/// Show the OpenFileDialog with optionally chosen parenting window.
		/// </summary>
        /// <param name="parentControl">The Control object to use as the owner of this dialog</param>
		public bool Show(Control parentControl)
		{			
			// The flags are copied on every show, so changes made by OpenFiles before the call
			// take effect.
			this._ofn.Flags = this.flags;

            if (parentControl != null)
            {
                this.SetOwner(parentControl.Handle);
            }			

			return this.GetOpenFileName();
		}

		/// <summary>
		/// Show the OpenFileDialog first looking for a parenting window.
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
        /// In ANSI mode the Unicode StringBuilder holds two packed ANSI bytes per char, low byte
        /// first. For example, char 0x4241 yields "AB". The first zero byte ends the string.
        /// </summary>
        private String GetStringBuilderAsAnsi(StringBuilder sbu)
        {
            StringBuilder ss = new StringBuilder(sbu.Length);
            for (int i = 0; i < sbu.Length; i++)
            {
                char c = sbu[i];
                byte first = (byte)c;
                byte second = (byte)(c >> 8);
                // unicode string is terminated with null as 0x0000              
                if (first == 0)
                    break;
                ss.Append((Char)first);
                // unicode string is terminated with null as 0x0000                    
                if (second == 0)
                    break;
                ss.Append((Char)second);
            }
            return ss.ToString();
        }

		public IntPtr MyHookProc(IntPtr hWnd, UInt16 msg, Int32 wParam, IntPtr lParam)
		{
			if (hWnd == IntPtr.Zero)
			{
                return IntPtr.Zero;
			}

			switch (msg)
			{
				// hWnd is the hidden child template. Its parent is the visible file dialog that
				// owns the standard controls.
				case 0x0110 /*WM_INITDIALOG*/:
				{
					// reparent usercontrol from the hidden custom dialog to the a visible window
                    IntPtr w = NativeMethods.GetParent(hWnd);

					if (_userControl != null)
					{
						NativeMethods.SetParent(_userControl.Handle, w);
					}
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
                            OfNotify ofn = (OfNotify) Marshal.PtrToStructure(lParam, typeof(OfNotify));
                      

                            // CDN_SELCHANGE is negative (-602). Only its low 16 bits, 0xFDA6, are
                            // compared.
                            ushort notifyCode = (ushort) ofn.hdr.code;

                            switch (notifyCode)
	                        {
                            case 0xFDA6 /*CDN_SELCHANGE*/:

                                IntPtr hWParent = NativeMethods.GetParent(hWnd);

                                StringBuilder file = new StringBuilder(MAX_PATH);

                                if (!isW98)
                                {
                                    // CDM_GETFILEPATH must go to the visible parent dialog, not to
                                    // the child template.
                                    uint i = NativeMethods.SendMessage(hWParent, 0x0465 /*CDM_GETFILEPATH*/, MAX_PATH, file);
                                }
                                else
                                {
                                    uint i = NativeMethods.SendMessageA(hWParent, 0x0465 /*CDM_GETFILEPATH*/, MAX_PATH, file);
                                }
                                string fs = isW98 ? GetStringBuilderAsAnsi(file) : file.ToString();

                                // test for file name with spaces
                                int quoteIndex = fs.IndexOf("\"");
                                // When the path contains a quote, the text before the first quote
                                // is joined with the text that follows it, up to and including the
                                // next quote.
                                if (quoteIndex > 0)
                                {
                                    // multiple files with quotes can mess this requestor up.
                                    string strhd = fs.Substring(0, quoteIndex); // start of the fs
                                    int iEnd = fs.IndexOf("\"", quoteIndex + 1);
                                    string strtl = fs.Substring(quoteIndex + 1, (iEnd - quoteIndex));
                                    fs = strhd + strtl;
                                }
                                // Without subscribers the selection change is ignored.
                                if (onSelectionChanged != null)
                                {
                                    onSelectionChanged(fs);
                                }
    
		                        return IntPtr.Zero;
	                        }

                            return IntPtr.Zero;
				     }
			}

            return IntPtr.Zero;
		}

		// reparent the user control into the dialog, place it below the file type label
		// and enlarge the dialog to make room for it.
		private void FindAndResizePanels(IntPtr hWnd)
		{
			// Without a user control there is nothing to place, and the dialog keeps its size.
			if (_userControl == null)
			{
				return;
			}

			// locate the dialogs handles anew
			IntPtr hwndDialog = NativeMethods.GetParent(hWnd);

			IntPtr hwndFileTypeLabel = NativeMethods.GetDlgItem(hwndDialog, CONTENT_LABEL_FILESOFTYPE);

			RECT parentRect = new RECT();
			// The window rectangle: SetWindowPos takes the dialog's screen position and outer size.
			NativeMethods.GetWindowRect(hwndDialog, ref parentRect);
			RECT rnLabel = new RECT();
			NativeMethods.GetWindowRect(hwndFileTypeLabel, ref rnLabel);

			POINT point = new POINT();

			point.X = rnLabel.left;
			// The control goes ControlSpacing pixels below the "files of type" label. The point is
			// converted to client coordinates because GetWindowRect gave screen ones.
			point.Y = rnLabel.bottom + ControlSpacing;
			NativeMethods.ScreenToClient(hwndDialog, ref point);

            // The control is detached from any Windows Forms parent first, so that it does not
            // stay tied to a managed container once Win32 reparents it.
            _userControl.Parent = null;

            NativeMethods.SetParent(_userControl.Handle, hwndDialog);

			NativeMethods.SetWindowPos(_userControl.Handle, hwndDialog, point.X, point.Y, _userControl.Width, _userControl.Height, 0x0004 /*SWP_NOZORDER*/);

            // a hack to stretch the dialog when Vista is being used.
            parentRect.right += RegistryAccess.IsVista ? 10 : 0;

            // The dialog grows by the control height plus spacing. For example, a control 100 high
            // adds 108 pixels, and the width grows by 8.
            NativeMethods.SetWindowPos(hwndDialog, IntPtr.Zero, parentRect.left, parentRect.top, parentRect.right - parentRect.left + ControlSpacing, parentRect.bottom - parentRect.top + _userControl.Height + ControlSpacing, 0x0004 /*SWP_NOZORDER*/);
		}

		/// <summary>
		/// List of selected file names (or single filename if multiselect set to false).
		/// </summary>
		public string [] FileNames
		{
			get
			{
				ArrayList filenames = new ArrayList ();	
				// The buffer holds null-separated names ending in a double null. With several
				// files selected, the first entry is the folder. For example,
				// "C:\p\0a.jpg\0b.jpg\0\0" yields C:\p\a.jpg and C:\p\b.jpg.
				for (int i = 0, start = 0; i < MAX_FILENAME_BUF; ++i)
				{
					if ((Marshal.ReadByte(this._fileNameBuffer, i) == 0) && this.isW98)
					{
						unsafe
						{
							filenames.Add(new string((sbyte *)_fileNameBuffer.ToPointer(),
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
                
                // With zero or one entry, the single entry is already a full path.
                if (filenames.Count <= 1)
                {
                    return (string[])filenames.ToArray(typeof(string));
                }

                // multiple selection case:
                string[] names = new string[filenames.Count - 1];
                string path = (string)filenames[0] + System.IO.Path.DirectorySeparatorChar;
                for ( int i = 0 ; i < filenames.Count - 1 ; i++ )
                {
                    names[i] = path + (string)filenames[i + 1];
                }

                return names;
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
                // A terminator is appended so the previous, longer content is cut off. Bytes
                // beyond the buffer size are dropped.
                string path = (value ?? string.Empty) + "\0";
                byte[] bytes = isW98 ? Encoding.Default.GetBytes(path) : Encoding.Unicode.GetBytes(path);
                Marshal.Copy(bytes, 0, this._fileNameBuffer, Math.Min(bytes.Length, MAX_FILENAME_BUF));
            }
        }

        /// <summary>
        /// The initial path of the Dialog
        /// </summary>
		public string InitialPath
		{
            get { return isW98 ? Marshal.PtrToStringAnsi(this._ofn.lpstrInitialDir) : Marshal.PtrToStringUni(this._ofn.lpstrInitialDir); }
			// Each set allocates a new native string and stores its pointer in _ofn.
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
            // The filter contains embedded nulls, so this getter returns only the text before the
            // first null, which is the first description.
            get { return isW98 ? Marshal.PtrToStringAnsi(this._ofn.lpstrFilter) : Marshal.PtrToStringUni(this._ofn.lpstrFilter); }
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
        /// IDisposable interface to release the native resources used by this custom dialog.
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
            // The native buffers are released on either path, the user control only on an explicit
            // Dispose: the finalizer thread must not destroy a window.
            if ( disposing )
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
            
            // The user control is disposed along with the dialog, so the caller must not reuse it
            // afterwards.
            if (disposing && this._userControl != null && !this._userControl.IsDisposed)
            {
                this._userControl.Dispose();
            }
        }
        #endregion
        #endregion

        #region CONSTANTS

        private const int MAX_PATH = 256;
        /// <summary>
        /// This value is a byte count for the allocation; the API gets it as nMaxFile in characters.
        /// </summary>
        private const int MAX_FILENAME_BUF = 8448;
        private const int MAX_FILETITLE_BUF = 336;

        // dlg item ids of standard controls in the WIN32 common file dialog,
        // right from the include file.
        private const int CONTENT_PANEL_FILES = 0x461;
        /// <summary>
        /// These are dialog item ids of the standard controls, looked up in the visible parent
        /// dialog.
        /// </summary>
        private const int CONTENT_LABEL_FILESOFTYPE = 0x441;
        private const int CONTENT_COMBO_FILESOFTYPE = 0x470;
        private const int CONTENT_FAVORITES = 0x4A0;

        // dlg ids for OK and Cancel buttons
        private const int CONTENT_BUTTON_OK = 0x001;
        private const int CONTENT_BUTTON_CANCEL = 0x002;

        /// <summary>
        /// This is the gap in pixels used both below the label and when enlarging the dialog.
        /// </summary>
        private const int ControlSpacing = 8;

        private const int _PANEL_GAP_FACTOR = 3;

        #endregion

        #region MEMBERS

        OpenFileDialog.SelectionChangedHandler onSelectionChanged;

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
