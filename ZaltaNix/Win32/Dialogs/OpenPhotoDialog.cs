using System.Windows.Forms;
using ZaltaNix.Win32.Dialogs;
using GarroLio;
using Quarevel.Utils;


namespace ZaltaNix.Win32.Dialogs
{
    /// <summary>
    /// Subclass for customizing custom Common Open File interface to include image preview.
    /// </summary>
    public class OpenPhotoDialog : OpenFileDialog
    {
        public enum EFileDialogType
        {
            OpenMenu,
            Batch,
            Xmp,
            Raw
        };

        #region Singleton Implementation

            /// <summary>
            /// One shared instance serves every dialog type, so each call to the static OpenFiles
            /// resets the path, filter and extension.
            /// </summary>
            private static OpenPhotoDialog instance;

            private static OpenPhotoDialog Instance
            {
                get
                {
                    if (instance == null)
                    {
                        string strFilter = MiscUtils.GetImagesFiterString();
                        // The instance is created lazily on first use, with an empty initial file
                        // name.
                        instance = new OpenPhotoDialog("jpg", "", strFilter);
                    }

                    return instance;
                }
            }

        #endregion

        ImagePreviewUserControl previewControl;

        /// <summary>
        /// OpenPhotoDialog ctor. Encapsulates the custom os open file dlg
        /// </summary>
		/// <param name="defaultExtension">The default file extension to use if the user doesnt specify one in their filename</param>
		/// <param name="fileName">The initial filename to present to the user</param>
		/// <param name="filter">A filter string that determines what file types should be shown in the file type combo</param>
		public OpenPhotoDialog(
			string defaultExtension,
			string fileName,
			string filter)
            : base(defaultExtension, fileName, filter, new ImagePreviewUserControl())
		{
            // The cast always succeeds because this constructor passed the ImagePreviewUserControl
            // to the base class.
            previewControl = (ImagePreviewUserControl) _userControl;
            // Every selection change in the dialog reloads the preview image.
            SelectionChanged += new SelectionChangedHandler(PhotoSelectionChanged);
		}

        /// <summary>
        /// Show the openfile dlg with the custom control to do image preview.
        /// </summary>
        public string[] OpenFiles(Control parentControl, bool allowMulti)
        {
            // The flags are restored after the call, so the multiselect choice applies only to
            // this show.
            int oldFlags = flags;
            if (allowMulti)
            {
                flags |= COMDLG.OFN_ALLOWMULTISELECT;
            }
            else
            {
                flags &= ~COMDLG.OFN_ALLOWMULTISELECT;
            }

            bool ok = Show(parentControl);
            string[] fileNames = null;

            if (ok)
            {
                fileNames = FileNames;

                if (fileNames != null && fileNames[0] != null)
                {
                    // The folder of the first selected file is remembered for the next open.
                    RegistryAccess.LastOpenDirectory = FileUtils.GetFilePath(fileNames[0]);
                }
            }
            flags = oldFlags;

            return fileNames;
        }

        /// <summary>
        /// Show the openfile dlg with the custom control to do image preview.
        /// </summary>
        public string[] OpenFiles(Control parentControl)
        {
            return this.OpenFiles(parentControl, true);
        }

        /// <summary>
        /// Show the openfile dlg with the custom control to do image preview.
        /// </summary>
        public string[] OpenFiles()
        {
            return this.OpenFiles(null);
        }

        private void PhotoSelectionChanged(string path)
        {
            previewControl.LoadImage(path);
        }

        #region OPEN Menu Original Functions
        /// <summary>
        /// Each type sets its own start folder and filter before the shared instance is shown.
        /// </summary>
        public static string[] OpenFiles(EFileDialogType fdt)
        {
            // OpenMenu
            if (fdt == EFileDialogType.OpenMenu)
            {
                Instance.InitialPath = Instance.SelectedPath = RegistryAccess.LastOpenDirectory;
                Instance.Filter = MiscUtils.GetImagesFiterString();
                Instance.DefaultExtension = "jpg";
                Instance._userControl.Visible = true;
            }

            // Batch Processing
            if (fdt == EFileDialogType.Batch)
            {
                Instance.InitialPath = Instance.SelectedPath = RegistryAccess.BatchSettings.SourcePath;
                Instance.Filter = MiscUtils.GetImagesFiterString();
                Instance.DefaultExtension = "jpg";
                Instance._userControl.Visible = true;
            }

            // RAW Path
            if (fdt == EFileDialogType.Raw)
            {
                // Raw starts in the batch source folder with the image filter, which lists the raw
                // formats.
                Instance.InitialPath = Instance.SelectedPath = RegistryAccess.BatchSettings.SourcePath;
                Instance.Filter = MiscUtils.GetImagesFiterString();
                Instance.DefaultExtension = "jpg";
                Instance._userControl.Visible = true;
            }

            // The XMP Settings Interface.
            if (fdt == EFileDialogType.Xmp)
            {                
                Instance.InitialPath = Instance.SelectedPath = RegistryAccess.XmpSettingsPath;
                // A filter list must end in a double null, which the trailing "\0\0" provides.
                Instance.Filter = "XMP files (*.xmp)\0*.xmp\0\0";
                Instance.DefaultExtension = "xmp";
                // The image preview is hidden for settings files.
                Instance._userControl.Visible = false;
            }

	        // now call the dlg box
            bool result = Instance.Show();

            if (result)
            {
                if (fdt == EFileDialogType.OpenMenu)
                {
                    // Only OpenMenu and Batch store the chosen folder back.
                    RegistryAccess.LastOpenDirectory = FileUtils.GetFilePath(Instance.FileNames[0]);
                }

                if (fdt == EFileDialogType.Batch)
                {
                    RegistryAccess.BatchSettings.SourcePath = FileUtils.GetFilePath(Instance.FileNames[0]);
                }

                return Instance.FileNames;
            }

            // A null return means the user cancelled or the dialog failed.
            return null;
		}
        #endregion
    }
}
