/*
 * Lets the user turn exporting on or off with a check box and choose the target program from a
 * combo box. Program entries sit in front of two fixed trailing entries added by the designer. On
 * load, the program list is read from a registry string. When that string is empty, it comes from
 * a scan of the Adobe folder under Program Files instead, and either way it is written back and
 * the saved selection index is restored. Selection and check-box changes are persisted through
 * RegistryAccess, and picking the last entry opens a file dialog to add an executable.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Resources;

using GarroLio;
using Quarevel.Utils;

namespace ZaltaNix
{
	/// <summary>
	/// Summary description for ExportControl.
	/// </summary>
	public class ExportControl : System.Windows.Forms.UserControl
	{
		#region Constants

			/// <summary>
			/// The stored list joins entries with "|", and each entry is file name, "*", display
			/// name, e.g. "x.exe*Foo|DefaultViewer*Default Viewer"; SaveProgramsList writes this
			/// form and OnLoad splits it back.
			/// </summary>
			private const string ProgramListSeparator = "|";
			private const string ProgramPairSeparator = "*";
			private const int NumberOfNonProgItems = 2;		// the 'open with' and 'file dialog' items
			private const string ParenAppPath = "Adobe";
			public const string DefaultViewerKey = "DefaultViewer";

			private const string KeywordAdobe = "adobe";
			private const string KeywordPhotoshop = "photoshop";
			private const string KeywordPhotoshopElements = "elements";
			private const string KeywordLightroom = "lightroom";

		#endregion

		#region Fields

			private System.Windows.Forms.CheckBox chkOpenWith;
			private System.Windows.Forms.ComboBox cbxPrograms;
			private System.Windows.Forms.OpenFileDialog dlgOpenFile;
			
			/// <summary>
			/// Folder search patterns under the Adobe folder. Entry i pairs with knownPrograms[i],
			/// the executable pattern searched inside each matching folder, so both arrays must
			/// keep the same order and length.
			/// </summary>
			private readonly string[] knownProgramsPaths = 
				{ 
					"*Photoshop*Element*",	
					"*Photoshop*Lightroom*",	
					"*Photoshop*CS*"
				};
			private readonly string[] knownPrograms = 
				{ 
					"photoshop elements *.exe",		// Adobe Photoshop Element 9.0
					"*lightroom*.exe",				// Adobe Lightroom_2.0
					"photoshop*.exe"				// Adobe Photoshop CS
				};
			/// <summary>
			/// Matched against lower-cased installed application names in this order, stopping at
			/// the first hit. Elements comes before photoshop because an Elements name also
			/// contains photoshop, and index i selects knownPrograms[i].
			/// </summary>
			private readonly string[] knownKeywords =
				{
					KeywordPhotoshopElements,
					KeywordLightroom,
					KeywordPhotoshop
				};

			/// <summary>
			/// Required designer variable.
			/// </summary>
		private System.ComponentModel.Container components = null;

		#endregion

		#region Public methods & properties

			/// <summary>
			/// Gives the selected program's executable path, or DefaultViewerKey when the selected
			/// program entry is a plain string such as the default item. It gives null when nothing
			/// is selected or a trailing non-program entry is selected.
			/// </summary>
			public string ExportProgram
			{
				get
				{ 
					if (cbxPrograms.SelectedIndex >= 0 && 
						cbxPrograms.SelectedIndex < NumberOfProg)
					{
						ApplicationItem item = cbxPrograms.Items[cbxPrograms.SelectedIndex] as ApplicationItem;
						if (item != null)
							return item.FileName;
						else
							return ExportControl.DefaultViewerKey;		// default
					}
					return null;
				}
			}
		#endregion

		#region Private methods & properties

			/// <summary>
			/// Number of items before the two trailing entries, which is also the index of the
			/// first trailing entry; e.g. 5 items gives 3.
			/// </summary>
			private int NumberOfProg
			{
				get
				{
					return cbxPrograms.Items.Count - NumberOfNonProgItems;
				}
			}

		#endregion

		public ExportControl()
		{
			InitializeComponent();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);

			string programList = RegistryAccess.ExportProgramsListString;

			ApplicationItem[] appItems = null;
			
			if (MiscUtils.StringIsSet(programList))
			{
				// Every entry must hold a "*" followed by a name, because paths[1] is read without
				// a check.
				string[] progs = programList.Split(ProgramListSeparator.ToCharArray());
				appItems = new ApplicationItem[progs.Length];
				for (int i = 0; i < progs.Length; i++)
				{
					string[] paths = progs[i].Split(ProgramPairSeparator.ToCharArray());
					appItems[i] = new ApplicationItem(paths[0], paths[1]);
				}
			}
			else
				appItems = GetKnownApplications();

			if (appItems != null && appItems.Length > 0)
			{
				foreach (ApplicationItem item in appItems)
				{
					// Entries saved under DefaultViewerKey are inserted as their display-name
					// string, not as an ApplicationItem, which is how ExportProgram and
					// SaveProgramsList recognise them.
					if (item.FileName != DefaultViewerKey)
						AddProgramItemToMenu(item);
					else
						AddProgramItemToMenu(item.ApplicationName);
				}

			}
			else
			{
				// Add default item to the menu
				AddProgramItemToMenu(LocalText.TextExportDefaultProgram);
				// With only the default entry present, 0 is the only valid program index.
				RegistryAccess.ExportProgramsIndex = 0;
			}

			// A stored index beyond the program entries, e.g. 4 with 3 programs, falls back to 0.
			if (RegistryAccess.ExportProgramsIndex < NumberOfProg)
				cbxPrograms.SelectedIndex = RegistryAccess.ExportProgramsIndex;
			else
				cbxPrograms.SelectedIndex = 0;

			// Writing the list back means the next load finds the registry string set and skips
			// the disk scan.
			SaveProgramsList();

			chkOpenWith.Checked = RegistryAccess.ExportEnabled;
			SetEnability();

			// Attached last, so the SelectedIndex and Checked assignments above do not write back
			// to the registry through these handlers.
			cbxPrograms.SelectedIndexChanged += new EventHandler(ListSelectedIndexChanged);
			chkOpenWith.CheckedChanged += new EventHandler(OpenWithCheckedChanged);
		}
		
		/// <summary>
		/// Inserts just before the trailing entries, then selects the new item. E.g. with 2 items
		/// NumberOfProg is 0, the insertion at 0 raises it to 1, and index 0 is selected; once
		/// handlers are attached, that selection raises ListSelectedIndexChanged.
		/// </summary>
		private void AddProgramItemToMenu(object item, bool select)
		{
			cbxPrograms.Items.Insert(NumberOfProg, item);
			cbxPrograms.SelectedIndex = NumberOfProg - 1;
		}

		private void AddProgramItemToMenu(object item)
		{
			this.AddProgramItemToMenu(item, false);
		}

		/// <summary>
		/// Scans backwards over digits and dots and returns that trailing run: "Photoshop 7.0"
		/// gives "7.0", and a name ending in a letter gives an empty string.
		/// </summary>
		private string GetApplicationVersion(string fileName)
		{
			int i;
			for (i = fileName.Length - 1; i >= 0 && 
				(fileName[i] >= '0' && fileName[i] <= '9' || fileName[i] == '.'); 
				i--);

			return fileName.Substring(i + 1);
		}

		private ApplicationItem[] GetKnownApplications()
		{
			return GetKnownApplicationsFromDisk();
		}

		/// <summary>
		/// Buckets installed applications whose lower-cased name contains adobe by their first
		/// matching keyword. Each one's FileName is treated as an install directory and replaced
		/// with the first executable there matching knownPrograms[i]; the items from
		/// GetInstalledApplications are changed in place.
		/// </summary>
		private ApplicationItem[] GetKnownApplicationsFromRegistry()
		{
			int n = 0;
			System.Collections.ArrayList[] listItems = new System.Collections.ArrayList[knownPrograms.Length];
			ApplicationItem[] list = RegistryAccess.GetInstalledApplications();
			foreach (ApplicationItem item in list)
			{
				if (item.ApplicationName != null)
				{
					string name = item.ApplicationName.ToLower();
					if (name.IndexOf(KeywordAdobe) >= 0)
					{
						for (int i = 0; i < knownKeywords.Length; i++)
						{
							if (name.IndexOf(knownKeywords[i]) >= 0 && 
								item.FileName != null && item.FileName.Length >= 4)
							{
								string path = item.FileName;
								DirectoryInfo dir = new DirectoryInfo(path);
								FileInfo[] files = dir.GetFiles(knownPrograms[i]);
								if (files != null && files.Length > 0)
								{
									item.FileName = files[0].FullName;
								}

								// Verify for an aleady fatched item
								bool add = true;
								if (listItems[i] == null)
									listItems[i] = new System.Collections.ArrayList();
								else
								{
									foreach (ApplicationItem appItem in listItems[i])
									{
										// Compares each kept item's directory plus a trailing
										// backslash with the install path as stored, so a match
										// needs that stored path to end with a backslash.
										string file = Path.GetDirectoryName(appItem.FileName) + "\\";
										if (object.Equals(file, path))
										{
											add = false;
											break;
										}
									}
								}

								// A duplicate ends the keyword loop, so the item is dropped and no
								// other bucket is tried.
								if (!add)
									break;

								listItems[i].Add(item);
								n++;
								break;
							}
						}
					}
				}
			}

			ApplicationItem[] results = new ApplicationItem[n];
			foreach (System.Collections.ArrayList items in listItems)
			{
				if (items != null)
				{
					foreach (object obj in items)
					{
						ApplicationItem item = obj as ApplicationItem;
						// Fills results from the end. With elements [A] and photoshop [B, C], n is
						// 3, and A lands at 2, B at 1 and C at 0.
						results[--n] = item;
					}
				}
			}

			return results;

		}
		private ApplicationItem[] GetKnownApplicationsFromDisk(string programFilesPath)
		{
			// Returns null when there is no Adobe folder, which OnLoad treats the same as an empty
			// list.
			string dirPath = Path.Combine(programFilesPath, ParenAppPath);
		
			if (!Directory.Exists(dirPath))
				return null;

			System.Collections.ArrayList items = new System.Collections.ArrayList();

			for (int i = 0; i < knownProgramsPaths.Length; i++)
			{
				string path = knownProgramsPaths[i];
				string file = knownPrograms[i];
				string [] folders = Directory.GetDirectories(dirPath, path);

				if (folders != null && folders.Length > 0)
				{
					foreach (string folderPath in folders)
					{
						DirectoryInfo dir = new DirectoryInfo(folderPath);

						FileInfo[] f = dir.GetFiles(file);
						if (f != null && f.Length > 0)
						{
							
							bool add = true;
							// Only the first matching executable per folder is taken. The
							// full-path check keeps one entry per file when a folder matches more
							// than one pattern.
							string newPath = f[0].FullName;
							foreach (ApplicationItem item in items)
							{
								if (item.FileName == newPath)
								{
									add = false;
									break;
								}
							}

							// The matched folder's own name becomes the display name.
							if (add)
								items.Add(new ApplicationItem(newPath, Path.GetFileName(folderPath)));							
						}
					}
				}
			}



			return (ApplicationItem[])items.ToArray(typeof(ApplicationItem));

		}

		private ApplicationItem[] GetKnownApplicationsFromDisk()
		{

			ApplicationItem[] items = null;

			// On 64-bit machines the 64-bit Program Files folder is tried first. A null or empty
			// result there falls through to the Program Files special folder, whose result,
			// possibly null, is returned as is.
			if (RegistryAccess.IsMachine64Bits)
			{
				items = GetKnownApplicationsFromDisk(RegistryAccess.ProgramFilesPathFor64Bits);
				if (items != null && items.Length > 0)
					return items;
			}

			items = GetKnownApplicationsFromDisk(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
			
			return items;
		}

		private void SaveProgramsList()
		{
			if (this.cbxPrograms.Items.Count > 0)
			{
				string[] list = new string[NumberOfProg];

				for (int i = 0; i < NumberOfProg; i++)
				{
					ApplicationItem item = cbxPrograms.Items[i] as ApplicationItem;
					if (item != null)
						list[i] = string.Format("{0}{1}{2}", item.FileName, ProgramPairSeparator, item.ApplicationName);
					else if (i == 0)
						list[i] = string.Format("{0}{1}{2}", DefaultViewerKey, ProgramPairSeparator, "Default Viewer");
				}

				RegistryAccess.ExportProgramsListString = string.Join(ProgramListSeparator, list);
			}
		}

		private void AddProgram()
		{
			this.dlgOpenFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			this.dlgOpenFile.Filter = "Programs Files (*.exe)|*.exe";
			if (dlgOpenFile.ShowDialog() == DialogResult.OK)
			{
				// The display name is the executable's parent folder name, e.g. ...\Foo\bar.exe
				// gives Foo.
				ApplicationItem item = new ApplicationItem(
					dlgOpenFile.FileName, 
					Path.GetFileName(Path.GetDirectoryName(dlgOpenFile.FileName)));
				// Selecting the inserted entry raises ListSelectedIndexChanged, which stores its
				// index before the list is saved.
				this.AddProgramItemToMenu(item, true);
				SaveProgramsList();
			}
		}

		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ExportControl));
			this.chkOpenWith = new System.Windows.Forms.CheckBox();
			this.cbxPrograms = new System.Windows.Forms.ComboBox();
			this.dlgOpenFile = new System.Windows.Forms.OpenFileDialog();
			this.SuspendLayout();
			// 
			// chkOpenWith
			// 
			this.chkOpenWith.AccessibleDescription = resources.GetString("chkOpenWith.AccessibleDescription");
			this.chkOpenWith.AccessibleName = resources.GetString("chkOpenWith.AccessibleName");
			this.chkOpenWith.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("chkOpenWith.Anchor")));
			this.chkOpenWith.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("chkOpenWith.Appearance")));
			this.chkOpenWith.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("chkOpenWith.BackgroundImage")));
			this.chkOpenWith.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("chkOpenWith.CheckAlign")));
			this.chkOpenWith.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("chkOpenWith.Dock")));
			this.chkOpenWith.Enabled = ((bool)(resources.GetObject("chkOpenWith.Enabled")));
			this.chkOpenWith.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("chkOpenWith.FlatStyle")));
			this.chkOpenWith.Font = ((System.Drawing.Font)(resources.GetObject("chkOpenWith.Font")));
			this.chkOpenWith.Image = ((System.Drawing.Image)(resources.GetObject("chkOpenWith.Image")));
			this.chkOpenWith.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("chkOpenWith.ImageAlign")));
			this.chkOpenWith.ImageIndex = ((int)(resources.GetObject("chkOpenWith.ImageIndex")));
			this.chkOpenWith.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("chkOpenWith.ImeMode")));
			this.chkOpenWith.Location = ((System.Drawing.Point)(resources.GetObject("chkOpenWith.Location")));
			this.chkOpenWith.Name = "chkOpenWith";
			this.chkOpenWith.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("chkOpenWith.RightToLeft")));
			this.chkOpenWith.Size = ((System.Drawing.Size)(resources.GetObject("chkOpenWith.Size")));
			this.chkOpenWith.TabIndex = ((int)(resources.GetObject("chkOpenWith.TabIndex")));
			this.chkOpenWith.Text = resources.GetString("chkOpenWith.Text");
			this.chkOpenWith.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("chkOpenWith.TextAlign")));
			this.chkOpenWith.Visible = ((bool)(resources.GetObject("chkOpenWith.Visible")));
			// 
			// cbxPrograms
			// 
			this.cbxPrograms.AccessibleDescription = resources.GetString("cbxPrograms.AccessibleDescription");
			this.cbxPrograms.AccessibleName = resources.GetString("cbxPrograms.AccessibleName");
			this.cbxPrograms.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("cbxPrograms.Anchor")));
			this.cbxPrograms.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("cbxPrograms.BackgroundImage")));
			this.cbxPrograms.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("cbxPrograms.Dock")));
			this.cbxPrograms.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxPrograms.Enabled = ((bool)(resources.GetObject("cbxPrograms.Enabled")));
			this.cbxPrograms.Font = ((System.Drawing.Font)(resources.GetObject("cbxPrograms.Font")));
			this.cbxPrograms.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("cbxPrograms.ImeMode")));
			this.cbxPrograms.IntegralHeight = ((bool)(resources.GetObject("cbxPrograms.IntegralHeight")));
			this.cbxPrograms.ItemHeight = ((int)(resources.GetObject("cbxPrograms.ItemHeight")));
			this.cbxPrograms.Items.AddRange(new object[] {
															 resources.GetString("cbxPrograms.Items"),
															 resources.GetString("cbxPrograms.Items1")});
			this.cbxPrograms.Location = ((System.Drawing.Point)(resources.GetObject("cbxPrograms.Location")));
			this.cbxPrograms.MaxDropDownItems = ((int)(resources.GetObject("cbxPrograms.MaxDropDownItems")));
			this.cbxPrograms.MaxLength = ((int)(resources.GetObject("cbxPrograms.MaxLength")));
			this.cbxPrograms.Name = "cbxPrograms";
			this.cbxPrograms.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("cbxPrograms.RightToLeft")));
			this.cbxPrograms.Size = ((System.Drawing.Size)(resources.GetObject("cbxPrograms.Size")));
			this.cbxPrograms.TabIndex = ((int)(resources.GetObject("cbxPrograms.TabIndex")));
			this.cbxPrograms.Text = resources.GetString("cbxPrograms.Text");
			this.cbxPrograms.Visible = ((bool)(resources.GetObject("cbxPrograms.Visible")));
			// 
			// dlgOpenFile
			// 
			this.dlgOpenFile.Filter = resources.GetString("dlgOpenFile.Filter");
			this.dlgOpenFile.Title = resources.GetString("dlgOpenFile.Title");
			// 
			// ExportControl
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.Controls.Add(this.cbxPrograms);
			this.Controls.Add(this.chkOpenWith);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.Name = "ExportControl";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.Size = ((System.Drawing.Size)(resources.GetObject("$this.Size")));
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		#region Events

			/// <summary>
			/// The program list can be used only while exporting is switched on.
			/// </summary>
			private void SetEnability()
			{
				this.cbxPrograms.Enabled = chkOpenWith.Checked;
			}

			private void ListSelectedIndexChanged(object sender, EventArgs e)
			{
				// Choosing the first trailing entry only returns to index 0; that assignment
				// raises this handler again, and the nested call stores 0. E.g. with 3 programs,
				// index 3 resets and index 4 opens the dialog.
				if (cbxPrograms.SelectedIndex == NumberOfProg)
				{
					cbxPrograms.SelectedIndex = 0;
					return;
				}
				else if (cbxPrograms.SelectedIndex < NumberOfProg)
					RegistryAccess.ExportProgramsIndex = cbxPrograms.SelectedIndex;

				// The last item opens the file dialog to add a program. When it is cancelled, the
				// program chosen before is selected again, as at load.
				if (cbxPrograms.SelectedIndex == cbxPrograms.Items.Count - 1)
				{
					AddProgram();
					if (cbxPrograms.SelectedIndex == cbxPrograms.Items.Count - 1)
						cbxPrograms.SelectedIndex = RegistryAccess.ExportProgramsIndex < NumberOfProg ? RegistryAccess.ExportProgramsIndex : 0;
				}

				cbxPrograms.SelectAll();
			}

			private void OpenWithCheckedChanged(object sender, System.EventArgs e)
			{
				// Persists the choice at once, then enables or disables the list to match.
				RegistryAccess.ExportEnabled = chkOpenWith.Checked;
				SetEnability();
			}
		#endregion

	}
}
