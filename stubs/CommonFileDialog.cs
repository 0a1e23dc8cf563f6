// Stands in for the Windows common file dialog (comdlg32 GetOpenFileName/GetSaveFileName), which Mono lacks.
// A plain Windows Forms window that reads the dialog's OpenFileName (filter, file, initial folder, flags),
// shows the caller's user control under the file type box, and writes the choice back into the same buffers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZaltaNix.Win32.Dialogs
{
	public class CommonFileDialog : Form
	{
		private OpenFileName ofn;
		private bool isSave;
		private bool isMulti;
		private Action<string> selectionChanged;
		private List<string> filters = new List<string>();	// description, pattern, description, pattern...
		private string folder;

		private TextBox txtFolder = new TextBox();
		private Button btnUp = new Button();
		private ListBox lstFiles = new ListBox();
		private Label lblFileName = new Label();
		private TextBox txtFileName = new TextBox();
		private Label lblFileType = new Label();
		private ComboBox cbxFileType = new ComboBox();
		private Button btnOK = new Button();
		private Button btnCancel = new Button();

		/// <summary>
		/// comdlg32 exists only on Windows.
		/// </summary>
		public static bool IsNativeAvailable
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
		}

		/// <summary>
		/// Modal replacement of GetOpenFileName/GetSaveFileName: true and the choice in ofn on OK, false on Cancel.
		/// </summary>
		public static bool Show(ref OpenFileName ofn, Control userControl, bool isSave, Action<string> selectionChanged)
		{
			using (CommonFileDialog dlg = new CommonFileDialog(ofn, userControl, isSave, selectionChanged))
			{
				bool ok = dlg.ShowDialog(Control.FromHandle(ofn.hwndOwner)) == DialogResult.OK;
				// the user control belongs to the caller and outlives this window
				if (userControl != null)
				{
					dlg.Controls.Remove(userControl);
				}
				ofn = dlg.ofn;
				return ok;
			}
		}

		private CommonFileDialog(OpenFileName ofn, Control userControl, bool isSave, Action<string> selectionChanged)
		{
			this.ofn = ofn;
			this.isSave = isSave;
			this.isMulti = (ofn.Flags & COMDLG.OFN_ALLOWMULTISELECT) != 0;
			this.selectionChanged = selectionChanged;

			Name = "CommonFileDialog";
			Text = isSave ? "Save As" : "Open";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;

			AddControl(txtFolder, "txtFolder", null, 8, 8, 440);
			AddControl(btnUp, "btnUp", "Up", 456, 7, 56);
			AddControl(lstFiles, "lstFiles", null, 8, 36, 504);
			lstFiles.Height = 220;
			lstFiles.SelectionMode = isMulti ? SelectionMode.MultiExtended : SelectionMode.One;
			AddControl(lblFileName, "lblFileName", "File name:", 8, 268, 88);
			AddControl(txtFileName, "txtFileName", null, 100, 264, 330);
			AddControl(btnOK, "btnOK", isSave ? "Save" : "Open", 440, 263, 72);
			AddControl(lblFileType, "lblFileType", isSave ? "Save as type:" : "Files of type:", 8, 296, 88);
			AddControl(cbxFileType, "cbxFileType", null, 100, 292, 330);
			cbxFileType.DropDownStyle = ComboBoxStyle.DropDownList;
			AddControl(btnCancel, "btnCancel", "Cancel", 440, 291, 72);
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			ClientSize = new Size(520, cbxFileType.Bottom + 8);

			// as the hook does: the control goes ControlSpacing (8) pixels below the file type label
			if (userControl != null)
			{
				SavePanelControl spc = userControl as SavePanelControl;
				if (spc != null)
				{
					spc.LayoutExportControlElements(lblFileType.Bounds, cbxFileType.Bounds);
				}
				userControl.Location = new Point(lblFileType.Left, lblFileType.Bottom + 8);
				Controls.Add(userControl);
				ClientSize = new Size(Math.Max(ClientSize.Width, userControl.Right + 8), Math.Max(ClientSize.Height, userControl.Bottom + 8));
			}

			// filter: "description\0pattern\0...\0\0"
			StringBuilder sb = new StringBuilder();
			for (int i = 0; ofn.lpstrFilter != IntPtr.Zero; i += 2)
			{
				char c = (char)Marshal.ReadInt16(ofn.lpstrFilter, i);
				if (c != 0)
				{
					sb.Append(c);
					continue;
				}
				if (sb.Length == 0)
				{
					break;
				}
				filters.Add(sb.ToString());
				sb.Length = 0;
			}
			if (filters.Count < 2)
			{
				filters = new List<string>(new string[] { "All files (*.*)", "*.*" });
			}
			for (int i = 0; i + 1 < filters.Count; i += 2)
			{
				cbxFileType.Items.Add(filters[i]);
			}
			cbxFileType.SelectedIndex = Math.Max(0, Math.Min(ofn.nFilterIndex - 1, cbxFileType.Items.Count - 1));

			// start folder: a folder in lpstrFile, else the folder of the file in it, else lpstrInitialDir
			string file = Marshal.PtrToStringUni(ofn.lpstrFile);
			string dir = ofn.lpstrInitialDir != IntPtr.Zero ? Marshal.PtrToStringUni(ofn.lpstrInitialDir) : null;
			if (Directory.Exists(file))
			{
				dir = file;
				file = "";
			}
			else if (file.Length > 0 && Directory.Exists(Path.GetDirectoryName(file)))
			{
				dir = Path.GetDirectoryName(file);
				file = Path.GetFileName(file);
			}
			txtFileName.Text = file;
			SetFolder(dir != null && Directory.Exists(dir) ? dir : Environment.CurrentDirectory);

			btnUp.Click += delegate { DirectoryInfo up = Directory.GetParent(folder); if (up != null) SetFolder(up.FullName); };
			lstFiles.SelectedIndexChanged += new EventHandler(FilesSelectedIndexChanged);
			lstFiles.DoubleClick += delegate { if (lstFiles.SelectedItem != null) { txtFileName.Text = (string)lstFiles.SelectedItem; OkClick(null, null); } };
			cbxFileType.SelectedIndexChanged += new EventHandler(FileTypeSelectedIndexChanged);
			btnOK.Click += new EventHandler(OkClick);
			btnCancel.DialogResult = DialogResult.Cancel;
		}

		private void AddControl(Control c, string name, string text, int x, int y, int width)
		{
			c.Name = name;
			if (text != null)
			{
				c.Text = text;
			}
			c.Location = new Point(x, y);
			c.Width = width;
			Controls.Add(c);
		}

		private string Pattern
		{
			get { return filters[cbxFileType.SelectedIndex * 2 + 1]; }
		}

		/// <summary>
		/// Extension of the chosen type ("tif" for "*.tif;*.tiff"), or the default extension when the type has none.
		/// </summary>
		private string TypeExtension
		{
			get
			{
				string ext = Path.GetExtension(Pattern.Split(';')[0]).TrimStart('.');
				if (ext.Length > 0 && ext.IndexOfAny(new char[] { '*', '?' }) < 0)
				{
					return ext;
				}
				return ofn.lpstrDefExt != IntPtr.Zero ? Marshal.PtrToStringUni(ofn.lpstrDefExt) : "";
			}
		}

		/// <summary>
		/// Lists the sub folders (ending with a separator) and the files matching the chosen type.
		/// </summary>
		private void SetFolder(string path)
		{
			folder = Path.GetFullPath(path);
			txtFolder.Text = folder;
			Regex match = new Regex("^(" + Regex.Escape(Pattern).Replace(";", "|").Replace("\\*\\.\\*", "\\*").Replace("\\*", ".*").Replace("\\?", ".") + ")$", RegexOptions.IgnoreCase);
			List<string> dirs = new List<string>();
			List<string> files = new List<string>();
			try
			{
				foreach (string d in Directory.GetDirectories(folder))
				{
					dirs.Add(Path.GetFileName(d) + Path.DirectorySeparatorChar);
				}
				foreach (string f in Directory.GetFiles(folder))
				{
					if (match.IsMatch(Path.GetFileName(f)))
					{
						files.Add(Path.GetFileName(f));
					}
				}
			}
			catch (UnauthorizedAccessException)
			{
			}
			dirs.Sort(StringComparer.OrdinalIgnoreCase);
			files.Sort(StringComparer.OrdinalIgnoreCase);
			lstFiles.Items.Clear();
			foreach (string s in dirs)
			{
				if (!s.StartsWith("."))
				{
					lstFiles.Items.Add(s);
				}
			}
			foreach (string s in files)
			{
				if (!s.StartsWith("."))
				{
					lstFiles.Items.Add(s);
				}
			}
		}

		/// <summary>
		/// Same as CDN_SELCHANGE: the file name box shows the selection and the dialog's handler gets the path.
		/// </summary>
		private void FilesSelectedIndexChanged(object sender, EventArgs e)
		{
			List<string> names = new List<string>();
			foreach (string s in lstFiles.SelectedItems)
			{
				if (!s.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					names.Add(s);
				}
			}
			if (names.Count == 0)
			{
				return;
			}
			txtFileName.Text = names.Count == 1 ? names[0] : "\"" + string.Join("\" \"", names.ToArray()) + "\"";
			if (selectionChanged != null)
			{
				selectionChanged(Path.Combine(folder, names[0]));
			}
		}

		/// <summary>
		/// Same as CDN_TYPECHANGE: the list shows the chosen type; a name being saved takes its extension.
		/// </summary>
		private void FileTypeSelectedIndexChanged(object sender, EventArgs e)
		{
			SetFolder(folder);
			if (isSave && txtFileName.Text.Length > 0 && TypeExtension.Length > 0)
			{
				txtFileName.Text = Path.ChangeExtension(txtFileName.Text, TypeExtension);
			}
		}

		/// <summary>
		/// Writes the choice as GetOpenFileName leaves it: one full path, or the folder and then each name,
		/// every string null-terminated and the list ending with an empty one; nFilterIndex is 1-based.
		/// </summary>
		private void OkClick(object sender, EventArgs e)
		{
			if (txtFolder.Text != folder && Directory.Exists(txtFolder.Text))
			{
				SetFolder(txtFolder.Text);
				return;
			}

			string text = txtFileName.Text.Trim();
			List<string> names = new List<string>();
			foreach (string s in isMulti && text.StartsWith("\"") ? text.Split('"') : new string[] { text })
			{
				if (s.Trim().Length > 0)
				{
					names.Add(s);
				}
			}
			if (names.Count == 0)
			{
				return;
			}

			string result;
			if (names.Count == 1)
			{
				string path = Path.Combine(folder, names[0]);
				if (Directory.Exists(path))
				{
					txtFileName.Text = "";
					SetFolder(path);
					return;
				}
				if (isSave && Path.GetExtension(path).Length == 0 && TypeExtension.Length > 0)
				{
					path += "." + TypeExtension;
				}
				if (isSave && (ofn.Flags & COMDLG.OFN_OVERWRITEPROMPT) != 0 && File.Exists(path) &&
					MessageBox.Show(this, path + " already exists.\nDo you want to replace it?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
				{
					return;
				}
				result = path + "\0\0";
			}
			else
			{
				result = folder + "\0" + string.Join("\0", names.ToArray()) + "\0\0";
			}

			// the buffer holds nMaxFile characters; a longer choice fails as FNERR_BUFFERTOOSMALL does
			byte[] bytes = Encoding.Unicode.GetBytes(result);
			if (result.Length > ofn.nMaxFile)
			{
				DialogResult = DialogResult.Abort;
				return;
			}
			Marshal.Copy(bytes, 0, ofn.lpstrFile, bytes.Length);
			ofn.nFilterIndex = cbxFileType.SelectedIndex + 1;
			DialogResult = DialogResult.OK;
		}
	}
}
