/*
 * Lets the user pick, load and save XMP settings presets through a context menu whose visible
 * items are mirrored into a combo box, and keeps the chosen settings in an XmpSettingsList with
 * undo and redo. Built-in presets are inserted once, before mnuSep1; preset files from the user
 * settings folder are rebuilt between mnuSep1 and mnuSep2 on every SetMenu call, which then
 * refreshes the combo. Choosing an item loads its settings, checks that item alone through
 * CheckOnly and raises SettingsChanged. The constructor creates the settings and the built-in
 * entries; OnLoad adds the file entries and checks the matching item.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using GarroLio;
using GarroLio.Exceptions;
using AldeFen.Processing.Settings;
using Quarevel.Utils;

namespace ZaltaNix
{
	public class PresetControl : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label lblPreset;
		private System.Windows.Forms.ContextMenu mnuPreset;
		private System.ComponentModel.Container components;
		private const string SeparatorStart = "---";
        private ComboMenuItem mnuItmDefault;
        private ComboMenuItem mnuItmPrevious;
        private ComboMenuItem mnuItmLoadSettings;
        private ComboMenuItem mnuItmSaveSettings;
        private ComboMenuItem mnuItmExportSettings;
        private ComboMenuItem mnuSep1;
        private ComboMenuItem mnuSep2;
        private ComboMenuItem mnuSep4;

        /// <summary>
        /// Returns the text of the first checked menu item, or null when none is checked.
        /// </summary>
        public string SelectedItemText
        {
            get
            {
                foreach (MenuItem m in mnuPreset.MenuItems)
                {
                    if (m.Checked)
                        return m.Text;
                }
                return null;
            }
        }
        private KComboBox cbxPreset;
        protected int sepIdx;
        protected XmpSettingsList settingsList = null;
        XmpSettings initialSetting;

        public bool AllowSave
        {
            get { return allowSave; }
            // Showing or hiding the save item rebuilds the menu and the combo, so the combo list
            // drops or regains that entry.
            set { allowSave = value; mnuItmSaveSettings.Visible = value; SetMenu(); }
        }

        protected string sepLabel;
        private bool allowSave = true;
        protected enum EItemsStates
        {
            Default = 0,
            Previous = 1,
            Custom = 2,
            Load = 3,
            Save = 4
        }

        private OpenFileDialog openXmpDialog;
        private ComboMenuItem mnuItmCustom;
        private SaveFileDialog saveXmpDialog;

        /// <summary>
        /// DesignMode is not yet set while a constructor runs, so the LicenseManager usage mode is
        /// checked as well.
        /// </summary>
        protected bool InDesignMode
        {
            get
            {
                if (this.DesignMode) return true;
                return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
            }
        }

        /// <summary>
        /// method and ebType start as the same number, so GetPresetsFiles matches files of that
        /// kind whichever field it tests. The label is hidden and the combo moved up by its height,
        /// and the control shrinks by the same amount. Any failure is rethrown, wrapped with its
        /// details, unless running in the designer, where it is swallowed so the control can still
        /// be shown.
        /// </summary>
        public PresetControl(int method, XmpSettings settings)
        {
            try
            {
                this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                this.BackColor = System.Drawing.Color.Transparent;

                this.method = method;
                this.ebType = method;
                this.method = method;
                InitializeComponent();

                this.lblPreset.Visible = false;
                cbxPreset.Location = new Point(cbxPreset.Left, cbxPreset.Top - lblPreset.Height);
                this.Size = new Size(this.Width, this.Height - lblPreset.Height);
                saveXmpDialog.InitialDirectory = RegistryAccess.XmpSettingsPath;
                openXmpDialog.InitialDirectory = RegistryAccess.LastOpenDirectory;
                // Drops the placeholder items InitializeComponent loads from resources;
                // SetComboFromMenu refills the combo from the menu later.
                cbxPreset.Items.Clear();
                initialSetting = settings;
                // Settings must exist before SetBuiltinMenu, which reads the current setting's
                // type to decide whether there are built-in presets.
                CreateSettings(method, settings);
                SetBuiltinMenu();
            }
            catch(Exception ex)
            {
                if(!InDesignMode)
                {
                    throw new Exception("Designer mode not set: " + ex);
                }
            }
        }
        public event GarroLio.QuarevelEvents.SettingsChangedHandler SettingsChanged;
        protected void FireSettingsChangedEvent(bool manual)
        {
            if (SettingsChanged != null)
                SettingsChanged(manual);
        }
        /// <summary>
        /// Changes coming from the menu and from undo/redo are reported as manual.
        /// </summary>
        protected void FireSettingsChangedEvent()
        {
            FireSettingsChangedEvent(true);
        }

        public XmpSettings CurrentSetting
        {
            get
            {
                return settingsList.CurrentSetting;
            }
        }

        /// <summary>
        /// With no settings given, the settings for the method number are fetched through
        /// GetXmpSettings; a new list replaces any previous one and its change event is hooked.
        /// </summary>
        private void CreateSettings(int method, XmpSettings settings)
        {
            if(settings == null)
                settings = XmpSettings.GetXmpSettings(method);
            settingsList = new XmpSettingsList(settings);
            settingsList.SettingsChanged += new QuarevelEvents.SettingsChangedHandler(SettingsSettingsChanged);
        }
        private int method = 1;
        public EToneMappingMethod Method
        {
            get
            {
                return ((EToneMappingMethod)method);
            }
            // Only a different value replaces the settings list, with settings fetched for the new
            // method; ebType is left as it was.
            set
            {
                int m = (int)value;
                if (m != method)
                {
                    method = m;
                    CreateSettings(method, null);
                }
            }
        }
        private int ebType;
        [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public EBlendingType BlendingType
        {
            get
            {
                return (EBlendingType)ebType;
            }
            // Settings are recreated only when the type changes, but the type is always copied
            // into method, so Method reads the same number afterwards.
            set
            {
                int m = (int)value;
                if (m != ebType)
                {
                    ebType = m;
                    CreateSettings(ebType, null);
                }
                method = ebType;
            }
        }

        public PresetControl(EToneMappingMethod method, ToneMappingSettings settings)
            : this((int)method, settings)
        {
        }
        public PresetControl(ToneMappingSettings settings)
            : this(settings.Method, settings)
        {
        }
        public PresetControl(EToneMappingMethod method)
            : this(method, null)
		{
		}
        public PresetControl()
            : this(EToneMappingMethod.DETAILS_OPTIMIZER)
        {
        }

        /// <summary>
        /// Stores the setting through GetCopy, then checks the menu item whose settings equal it,
        /// or Custom when none does.
        /// </summary>
        public void AddSettingsToList(XmpSettings setting)
        {
            settingsList.Add(setting.GetCopy());
            if(!CheckMenuForSetting(setting))
                CheckOnly(mnuItmCustom);
        }

        /// <summary>
        /// True for tone mapping settings, and for blending settings only when the blending type is
        /// FLASH_FREE.
        /// </summary>
        private bool HasBuiltinPresets
        {
            get
            {
                return settingsList != null && (settingsList.CurrentSetting is ToneMappingSettings 
                    || (settingsList.CurrentSetting is BlendingSettings &&
                    BlendingType == EBlendingType.FLASH_FREE));
            }
        }

        /// <summary>
        /// The file list and the display-name list are chosen by the same condition, so entry i of
        /// each belongs together; the names come as one string split on ':'. Each insert at
        /// mnuSep1.Index pushes the separator down, so the presets keep their list order just above
        /// mnuSep1, after a '-' item. Each item is marked built-in and keeps its file name up to
        /// the first dot, which GetXmpFileName later resolves against BuiltinSettingsPath.
        /// </summary>
        private void SetBuiltinMenu()
        {
            if(HasBuiltinPresets)
            {
                List<string> builtinFn 
                    = new List<string>(
                        (settingsList.CurrentSetting is BlendingSettings ?
                            BlendingSettings.BuiltinPresetFilesAdjust 
                                    : 
                                        (Method == EToneMappingMethod.TONE_COMPRESSOR ?
                                            ToneMappingSettings.BuiltinPresetFilesToneCompressor 
                                                    :
                                                    ToneMappingSettings.BuiltinPresetFilesDetailsEnhancer)));
                List<string> builtinName 
                    = new List<string>(
                        (settingsList.CurrentSetting is BlendingSettings ?
                            LocalText.TextBuiltinPresetNamesAdjust 
                                    : 
                                        (Method == EToneMappingMethod.TONE_COMPRESSOR ?
                                            LocalText.TextBuiltinPresetNamesToneCompressor 
                                                : 
                                                    LocalText.TextBuiltinPresetNamesDetailsEnhancer)).Split(":".ToCharArray()));
                if(settingsList.CurrentSetting is ToneMappingSettings &&
                   Method == EToneMappingMethod.DETAILS_OPTIMIZER)
                {
                    // Removes the first entry from both lists together, so names and files stay
                    // paired for the details optimizer.
                    builtinFn.RemoveAt(0);
                    builtinName.RemoveAt(0);
                }
                int cnt = builtinName.Count;
                mnuPreset.MenuItems.Add(mnuSep1.Index, new ComboMenuItem("-"));
                for (int i = 0; i < cnt; i++)
                {
                    string s = builtinFn[i];
                    ComboMenuItem m = new ComboMenuItem(builtinName[i], true, s.Substring(0, s.IndexOf(".")));
                    m.Click += new EventHandler(this.PresetSettingClick);
                    mnuPreset.MenuItems.Add(mnuSep1.Index, m);
                }
                // Set only when entries were added, so SetMenu tries again on every call while
                // there are none.
                builtinSet = true;
            }
        }

        /// <summary>
        /// Returns the names, with extension, of files in the user settings folder whose method, as
        /// read by DetermineFileMethod, equals a positive method or ebType. Returns null when the
        /// folder is missing and an empty array when nothing matches.
        /// </summary>
        protected string[] GetPresetsFiles()
        {
            System.Collections.ArrayList retVal = new System.Collections.ArrayList();
            string s = RegistryAccess.XmpSettingsPath;
            DirectoryInfo di = new DirectoryInfo(s);
            if (di.Exists)
            {
                FileSystemInfo[] fsis = di.GetFileSystemInfos(QuarevelConstants.XmpSearchFilter);
                if (fsis.Length > 0)
                {
                    for (int k = 0; k < fsis.Length; k++)
                    {
                        FileSystemInfo fsi = fsis[k];
                        // Keeps entries whose path after the folder has a backslash, if any, only
                        // at its very start, that is, entries directly inside the folder.
                        if (fsi.FullName.Substring(s.Length).IndexOf("\\") <= 0)
                        {
                            int fm = CurrentSetting.DetermineFileMethod(fsi.FullName);
                            if ((method > 0 && method == fm) ||
                                (ebType > 0 && ebType == fm))
                            {
                                retVal.Add(fsi.Name);
                            }
                        }
                    }
                }
            }
            else
            {
                return null;
            }
            return (string[])retVal.ToArray(typeof(string));
        }
        /// <summary>
        /// The combo index i counts only visible menu items, so hidden ones such as mnuSep2 or the
        /// save item do not shift the selection. The checked item is disabled while SelectedIndex
        /// is set, and its Enabled state is restored afterwards.
        /// </summary>
        private void SetComboFromMenu()
        {
            cbxPreset.Items.Clear();
            cbxPreset.SelectedIndex = -1;
            int i = 0;
            foreach (MenuItem s in mnuPreset.MenuItems)
            {
                if (s.Visible)
                {
                    cbxPreset.Items.Add(s);
                    if (s.Checked)
                    {
                        bool b = s.Enabled;
                        s.Enabled = false;
                        cbxPreset.SelectedIndex = i;                        
                        s.Enabled = b;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Removes every item between mnuSep1 and mnuSep2, remembering the text of the checked one,
        /// then inserts a fresh item for each file right after mnuSep1. Each insert lands before
        /// the previous one, so files [a, b] end up as mnuSep1, b, a, mnuSep2. A re-created item
        /// with the remembered text is checked again.
        /// </summary>
        protected void SetMenu()
        {
            if(!builtinSet)
                SetBuiltinMenu();
            string[] names = GetPresetsFiles();
            if (names != null && names.Length > 0)
            {
                string prev = null;
                // The number of items between the separators is cnt - 1: with two file items the
                // index difference is 3, which gives two removals, each taken at mnuSep1.Index +
                // 1.
                int cnt = mnuSep2.Index - mnuSep1.Index;
                if (cnt > 1)
                {
                    for (int j = 1; j < cnt; j++)
                    {
                        MenuItem m1 = mnuPreset.MenuItems[mnuSep1.Index + 1];
                        if (m1.Checked)
                        {
                            prev = m1.Text;
                        }
                        mnuPreset.MenuItems.RemoveAt(m1.Index);
                    }
                }
                foreach (string s in names)
                {
                    ComboMenuItem n = new ComboMenuItem(s.Substring(0, s.IndexOf(".")));
                    if (n.Text == prev)
                        n.Checked = true;
                    n.Click += new EventHandler(PresetSettingClick);
                    mnuPreset.MenuItems.Add(mnuSep1.Index + 1, n);
                }
                mnuSep2.Visible = true;
            }
            else
            {
                mnuSep2.Visible = false;
            }
            SetComboFromMenu();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
            // Besides the container, the combo box is disposed explicitly and its field cleared.
            if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
                }
                if (cbxPreset != null && !cbxPreset.IsDisposed)
                {
                    cbxPreset.Dispose();
                }
                cbxPreset = null;
            }
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PresetControl));
			this.lblPreset = new System.Windows.Forms.Label();
			this.mnuPreset = new System.Windows.Forms.ContextMenu();
			this.mnuItmDefault = new ComboMenuItem();
			this.mnuItmPrevious = new ComboMenuItem();
			this.mnuItmCustom = new ComboMenuItem();
			this.mnuSep1 = new ComboMenuItem();
			this.mnuSep2 = new ComboMenuItem();
			this.mnuItmLoadSettings = new ComboMenuItem();
			this.mnuItmSaveSettings = new ComboMenuItem();
			this.mnuSep4 = new ComboMenuItem();
			this.mnuItmExportSettings = new ComboMenuItem();
			this.cbxPreset = new KComboBox();
			this.openXmpDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveXmpDialog = new System.Windows.Forms.SaveFileDialog();
			this.SuspendLayout();
			// 
			// lblPreset
			// 
			this.lblPreset.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(230)), ((System.Byte)(230)), ((System.Byte)(230)));
			resources.ApplyResources(this.lblPreset, "lblPreset");
			this.lblPreset.Name = "lblPreset";
			// 
			// mnuPreset
			// 
			this.mnuPreset.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuItmDefault,
																					  this.mnuItmPrevious,
																					  this.mnuItmCustom,
																					  this.mnuSep1,
																					  this.mnuSep2,
																					  this.mnuItmLoadSettings,
																					  this.mnuItmSaveSettings,
																					  this.mnuSep4,
																					  this.mnuItmExportSettings});
			// 
			// mnuItmDefault
			// 
			this.mnuItmDefault.Checked = true;
			this.mnuItmDefault.Index = 0;
			resources.ApplyResources(this.mnuItmDefault, "mnuItmDefault");
			this.mnuItmDefault.Click += new System.EventHandler(this.MenuItemDefaultSettingsClick);
			// 
			// mnuItmPrevious
			// 
			this.mnuItmPrevious.Index = 1;
			resources.ApplyResources(this.mnuItmPrevious, "mnuItmPrevious");
			this.mnuItmPrevious.Click += new System.EventHandler(this.MenuItemPreviousSettingsClick);
			// 
			// mnuItmCustom
			// 
			resources.ApplyResources(this.mnuItmCustom, "mnuItmCustom");
			this.mnuItmCustom.Index = 2;
			// 
			// mnuSep1
			// 
			this.mnuSep1.Index = 3;
			resources.ApplyResources(this.mnuSep1, "mnuSep1");
			// 
			// mnuSep2
			// 
			this.mnuSep2.Index = 4;
			resources.ApplyResources(this.mnuSep2, "mnuSep2");
			// 
			// mnuItmLoadSettings
			// 
			this.mnuItmLoadSettings.Index = 5;
			resources.ApplyResources(this.mnuItmLoadSettings, "mnuItmLoadSettings");
			this.mnuItmLoadSettings.Click += new System.EventHandler(this.MenuItemLoadSettingsClick);
			// 
			// mnuItmSaveSettings
			// 
			this.mnuItmSaveSettings.Index = 6;
			resources.ApplyResources(this.mnuItmSaveSettings, "mnuItmSaveSettings");
			this.mnuItmSaveSettings.Click += new System.EventHandler(this.MenuItemSaveSettingsClick);
			// 
			// mnuSep4
			// 
			this.mnuSep4.Index = 7;
			resources.ApplyResources(this.mnuSep4, "mnuSep4");
			// 
			// mnuItmExportSettings
			// 
			this.mnuItmExportSettings.Index = 8;
			resources.ApplyResources(this.mnuItmExportSettings, "mnuItmExportSettings");
			this.mnuItmExportSettings.Click += new System.EventHandler(this.MenuItemExportSettingsClick);
			// 
			// cbxPreset
			// 
			this.cbxPreset.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.cbxPreset, "cbxPreset");
			this.cbxPreset.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.cbxPreset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxPreset.Items.AddRange(new object[] {
														   resources.GetString("cbxPreset.Items"),
														   resources.GetString("cbxPreset.Items1"),
														   resources.GetString("cbxPreset.Items2"),
														   resources.GetString("cbxPreset.Items3"),
														   resources.GetString("cbxPreset.Items4"),
														   resources.GetString("cbxPreset.Items5")});
			this.cbxPreset.Name = "cbxPreset";
			// 
			// openXmpDialog
			// 
			this.openXmpDialog.DefaultExt = "xmp";
			resources.ApplyResources(this.openXmpDialog, "openXmpDialog");
			// 
			// saveXmpDialog
			// 
			this.saveXmpDialog.DefaultExt = "xmp";
			resources.ApplyResources(this.saveXmpDialog, "saveXmpDialog");
            // 
            // PresetControl
            //         
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(230)), ((System.Byte)(230)), ((System.Byte)(230)));
			this.Controls.Add(this.cbxPreset);
			this.Controls.Add(this.lblPreset);
			this.Name = "PresetControl";
			resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
		}
		#endregion


        /// <summary>
        /// SetMenu runs before the menu is shown, so the file entries match the folder at that
        /// moment.
        /// </summary>
        private void MenuButtonClick(object sender, EventArgs e)
        {
            SetMenu();
            mnuPreset.Show(this.Parent, lblPreset.Location);
        }

        public bool CanUndo
        {
            get { return settingsList.CanUndo; }
        }
        public bool CanRedo
        {
            get { return settingsList.CanRedo; }
        }
        /// <summary>
        /// Undo and Redo raise SettingsChanged only when a step was actually taken.
        /// </summary>
        public void Undo()
        {
            if (CanUndo)
            {
                settingsList.Undo();
                FireSettingsChangedEvent();
            }
        }
        public void Redo()
        {
            if (CanRedo)
            {
                settingsList.Redo();
                FireSettingsChangedEvent();
            }
        }
        /// <summary>
        /// An XmpSettingsException is shown to the user instead of being passed on; other
        /// exceptions propagate.
        /// </summary>
        private void LoadXmpSettings(string xmpFileName)
        {
            try
            {
                settingsList.LoadSettings(xmpFileName);
            }
            catch (XmpSettingsException xse)
            {
                MessageBox.Show(xse.Message);
            }
        }
        /// <summary>
        /// Any failure while saving is reported in a message box rather than thrown.
        /// </summary>
        private void SaveXmpSettings(string xmpFileName)
        {
            try
            {
                settingsList.CurrentSetting.SaveXmpParams(xmpFileName);
            }
            catch (Exception xse)
            {
                MessageBox.Show(String.Format("The following error occured while saving settings file:\n{0}", xse.Message));
            }
        }

        private void SetToolTips()
        {
            new ToolTip();
        }

        bool builtinSet = false;
        /// <summary>
        /// Skipped in the designer. Once the file entries exist, the item whose settings equal the
        /// current ones is checked. Failing that, Previous is checked when the setting has sticky
        /// values marked as default and the registry says to use previous settings; otherwise
        /// Default is.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!InDesignMode)
            {
                this.SetMenu();

                if (!CheckMenuForSetting(CurrentSetting))
                {
                    CheckOnly((CurrentSetting.HasSticky && CurrentSetting.DefaultSticky && RegistryAccess.UsePreviousSettings) 
                        ? mnuItmPrevious 
                        : mnuItmDefault);
                }
                SetToolTips();
            }
        }
        private void PresetDropDown(object sender, EventArgs e)
        {
            SetMenu();
            mnuPreset.Show(lblPreset, cbxPreset.Location);
        }

        private void SettingsSettingsChanged(bool manual)
        {
        }
        
        private void PresetClick(object sender, System.EventArgs e)
        {
            mnuPreset.Show(cbxPreset, cbxPreset.Location);
        }
        private string[] GetPresetMenuFileNames()
        {
            int idx1 = mnuSep2.Index;
            int idx2 = mnuSep1.Index;
            ArrayList retVal = null;
            retVal = new ArrayList();
            foreach (MenuItem curItem in mnuPreset.MenuItems)
            {
                retVal.Add(curItem.Text);
            }
            return (string[]) retVal.ToArray(typeof(string));
        }
        /// <summary>
        /// Acts only on files inside the user settings folder: for XmpSettingsPath + "Foo.xmp" the
        /// name "Foo" is looked up among the item texts and checked, or Custom is checked when no
        /// item matches. Files elsewhere leave the check marks unchanged.
        /// </summary>
        private void CheckFileMenuItem(string fileName)
        {
            if (fileName.StartsWith(RegistryAccess.XmpSettingsPath))
            {
                bool foundIt = false;
                fileName = fileName.Substring(RegistryAccess.XmpSettingsPath.Length);
                fileName = fileName.Substring(0, fileName.IndexOf("."));
                foreach (MenuItem m in this.mnuPreset.MenuItems)
                {
                    if (m.Text == fileName)
                    {
                        CheckOnly(m);
                        foundIt = true;
                        break;
                    }
                }
                if (!foundIt)
                {
                    CheckOnly(this.mnuItmCustom);
                }
            }
        }
        private void MenuItemLoadSettingsClick(object sender, System.EventArgs e)
        {
            if (openXmpDialog.ShowDialog() == DialogResult.OK)
            {
                string s = openXmpDialog.FileName;
                this.LoadXmpSettings(s);
                CheckFileMenuItem(s);
                FireSettingsChangedEvent();
            }
        }
        /// <summary>
        /// SetMenu runs before CheckFileMenuItem so that a newly saved file already has a menu item
        /// to check.
        /// </summary>
        private void MenuItemSaveSettingsClick(object sender, System.EventArgs e)
        {
            MiscUtils.TraceMsg("In Save settings");
            MiscUtils.TraceMsg("In Save settings", CurrentSetting.GetDebugDump());
            if (saveXmpDialog.ShowDialog() == DialogResult.OK)
            {

                MiscUtils.TraceMsg("Settings file choosen is {0}, proceeding with saving...", saveXmpDialog.FileName);
                this.SaveXmpSettings(saveXmpDialog.FileName);
                MiscUtils.TraceMsg("Done SaveXmpSettings, dump is:\n{0}", CurrentSetting.GetDebugDump());
                SetMenu();
                CheckFileMenuItem(saveXmpDialog.FileName);
            }
            else
            {
                MiscUtils.TraceMsg("Save settings dialog aborted");
            }
        }
        /// <summary>
        /// If SetDefault throws, the check mark and SettingsChanged steps are skipped, so the menu
        /// keeps its previous selection.
        /// </summary>
        private void MenuItemDefaultSettingsClick(object sender, System.EventArgs e)
        {
            try
            {
                settingsList.SetDefault();
                this.CheckOnly(this.mnuItmDefault);
                FireSettingsChangedEvent();
            }
            catch (XmpSettingsException xse)
            {
                MessageBox.Show(xse.Message);
            }
        }
        /// <summary>
        /// Same flow as the default item, but for the sticky (previous) settings.
        /// </summary>
        private void MenuItemPreviousSettingsClick(object sender, System.EventArgs e)
        {
            try
            {
                settingsList.SetSticky();
                this.CheckOnly(this.mnuItmPrevious);
                FireSettingsChangedEvent();
            }
            catch (XmpSettingsException xse)
            {
                MessageBox.Show(xse.Message);
            }
        }
        private void MenuItemExportSettingsClick(object sender, System.EventArgs e)
        {
        }

        private void UnCheckAllMenuItems()
        {
            foreach (MenuItem m in mnuPreset.MenuItems)
            {
                m.Checked = false;
            }
        }
        /// <summary>
        /// Matches on FileName, which has no folder or extension. All items are unchecked first, so
        /// when nothing matches no item stays checked and the combo selection is not updated.
        /// </summary>
        public void CheckMenuItemForXmpFileName(string xmpFileName2Match)
        {
            UnCheckAllMenuItems();
            foreach (MenuItem m in mnuPreset.MenuItems)
            {
                ComboMenuItem combo = m as ComboMenuItem;
                if (combo != null && combo.FileName == xmpFileName2Match)
                {
                    CheckOnly(combo);
                    break;
                }
            }
        }
        
        /// <summary>
        /// Leaves exactly one item checked and moves the combo selection to it.
        /// </summary>
        private void CheckOnly(MenuItem item)
        {
            UnCheckAllMenuItems();
            item.Checked = true;
            cbxPreset.UpdateSelectedMenuIndex();
        }

        /// <summary>
        /// Built-in items resolve under BuiltinSettingsPath and others under XmpSettingsPath: a
        /// user item named Foo gives XmpSettingsPath + "Foo." + XmpDefaultExtension.
        /// </summary>
        private static string GetXmpFileName(ComboMenuItem item)
        {
            return String.Format("{0}{1}.{2}",
                item.IsBuiltin ? RegistryAccess.BuiltinSettingsPath : RegistryAccess.XmpSettingsPath,
                item.FileName,
                QuarevelConstants.XmpDefaultExtension);
        }

        /// <summary>
        /// Builds one candidate for each entry from a copy of setting: the Default item resets it
        /// to defaults, and each file-backed item loads its file. The first candidate equal to
        /// setting is checked. Items made with the parameterless constructor have no FileName and
        /// '-' items are excluded, so no fixed entry except Default can match. Default comes first
        /// in the menu, so it wins over an identical preset. Returns false and changes no check
        /// mark when nothing matches.
        /// </summary>
        public bool CheckMenuForSetting(XmpSettings setting)
        {
            foreach (MenuItem m in mnuPreset.MenuItems)
            {
                ComboMenuItem combo = m as ComboMenuItem;
                bool isDefault = m == this.mnuItmDefault;
                XmpSettings curSetting;
                if ((combo != null && combo.FileName != null && combo.FileName != "-")
                    || isDefault)
                {
                    curSetting = setting.GetCopy();
                    if (isDefault)
                        curSetting.SetDefault();
                    else
                        curSetting.LoadXmpParams(GetXmpFileName(combo));
                    if (curSetting.Equals(setting))
                    {
                        CheckOnly(m);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The sender is cast to ComboMenuItem; SetBuiltinMenu and SetMenu attach this handler only
        /// to such items.
        /// </summary>
        private void PresetSettingClick(object sender, System.EventArgs e)
        {
            ComboMenuItem m = (ComboMenuItem) sender;
            LoadXmpSettings(GetXmpFileName(m));
            CheckOnly(m);
            FireSettingsChangedEvent();
        }

        /// <summary>
        /// A menu item that also carries a preset file name and a built-in flag; ToString returns
        /// Text, so the combo box shows the item's text.
        /// </summary>
        private class ComboMenuItem : MenuItem
        {
            private bool isBuiltin;
            private string fileName;

            public bool IsBuiltin
            {
                get { return isBuiltin; }
            }
            public string FileName
            {
                get { return fileName; }
            }

            public override string ToString()
            {
                return Text;
            }

            public ComboMenuItem()
            {
            }
            public ComboMenuItem(string txt, bool isBuiltin, string fileName)
                : base(txt)
            {
                this.isBuiltin = isBuiltin;
                this.fileName = fileName;
            }
            /// <summary>
            /// A user preset's file name is the same as its text.
            /// </summary>
            public ComboMenuItem(string txt)
                : this(txt, false, txt)
            {
            }
        }
    }
}
