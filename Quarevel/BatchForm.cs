/*
 * Collects photo paths in a list, groups them into bracketed sets and hands everything to one
 * BatchProcessor per Start. Sets come either from cutting the list into runs of a fixed size or
 * from BracketedSetFinder run on each listed photo's folder. MakeSets returns the photos in order
 * plus a parallel list of set sizes, and StartBatch copies those and every option on the form onto
 * a new processor. The processor's events are queued onto the window's thread through OnWindow.
 * The Start button's enabled state doubles as the "running" flag that Stop, BatchFinished and
 * FormClosing rely on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using AldeFen;
using AldeFen.Processing.Batch;
using AldeFen.Processing.Settings;
using GarroLio;
using ZaltaNix;
using ZaltaNix.Win32.Dialogs;

namespace Quarevel
{
    /// <summary>
    /// The batch window: the photos, how they make sets, the results wanted and where they go; Start runs a
    /// BatchProcessor (one QuarevelCL.exe a set) and shows its messages and progress.
    /// </summary>
    public class BatchForm : KForm
    {
        /// <summary>
        /// Never null after the constructor; the same objects are handed to every batch started
        /// from this window.
        /// </summary>
        private ToneMappingSettings detailsEnhancer;
        private ToneMappingSettings toneCompressor;
        /// <summary>
        /// Null until the first Start that has sets and an output folder; each such Start replaces
        /// it with a new processor.
        /// </summary>
        private BatchProcessor batch;

        private KListBox lstInputs = new KListBox();
        private KRadioButton rdoImagesPerSet = new KRadioButton();
        private NumberBox numImagesPerSet = new NumberBox(3);
        private KRadioButton rdoFindSets = new KRadioButton();
        private KCheckBox chkFindSettings = new KCheckBox();
        private KCheckBox chkAlign = new KCheckBox();
        private TextBox txtOutput = new TextBox();
        private KComboBox cboHdrFormat = new KComboBox();
        private KComboBox cboLdrFormat = new KComboBox();
        private NumberBox numJpegQuality = new NumberBox(100);
        private KComboBox cboNaming = new KComboBox();
        private TextBox txtSuffix = new TextBox();
        private KListBox lstMessages = new KListBox();
        private ProgressBar prgSets = new ProgressBar();
        private ProgressBar prgStages = new ProgressBar();
        private KButton btnStart;
        private KButton btnStop;
        /// <summary>
        /// Keyed by the names in the constructor's array, without the "chk" prefix; StartBatch
        /// reads the same keys, so both places must change together.
        /// </summary>
        private Dictionary<string, KCheckBox> results = new Dictionary<string, KCheckBox>();

        /// <summary>The Details Enhancer and Tone Compressor settings are the main window's (the defaults when null).</summary>
        public BatchForm(ToneMappingSettings detailsEnhancer, ToneMappingSettings toneCompressor)
        {
            // A null argument falls back to the method's Default settings, so the batch always
            // receives settings for both tone mapping methods.
            this.detailsEnhancer = detailsEnhancer ?? new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, XmpSettings.ESettingsType.Default);
            this.toneCompressor = toneCompressor ?? new ToneMappingSettings(EToneMappingMethod.ToneCompressor, XmpSettings.ESettingsType.Default);
            Text = "Batch processing";
            Size = new Size(760, 640);
            StartPosition = FormStartPosition.CenterParent;

            // Every control is placed at fixed pixel coordinates through Place; nothing is docked
            // or anchored.
            Place(lstInputs, "lstInputs", null, 10, 10, 500, 150);
            // AddFiles ignores a null array, so a dialog that returns nothing adds nothing.
            Place(new KButton(), "btnAddPhotos", "Add photos...", 520, 10, 110, 26).Click += delegate { AddFiles(OpenPhotoDialog.OpenFiles(OpenPhotoDialog.EFileDialogType.Batch)); };
            Place(new KButton(), "btnAddFolder", "Add folder...", 520, 42, 110, 26).Click += delegate { AddFolder(); };
            Place(new KButton(), "btnClear", "Clear", 520, 74, 110, 26).Click += delegate { lstInputs.Items.Clear(); };

            // Place returns the control as its own type, which lets Checked be set on the same
            // line; only this radio button is read later, in MakeSets.
            Place(rdoImagesPerSet, "rdoImagesPerSet", "Images per set:", 10, 170, 130, 22).Checked = true;
            Place(numImagesPerSet, "numImagesPerSet", null, 140, 170, 40, 22);
            // MakeSets clamps to at least 1 as well, so a set size of zero can never reach the
            // stepping loop.
            numImagesPerSet.MinValue = 1;
            Place(rdoFindSets, "rdoFindSets", "Find the sets by time and exposure", 200, 170, 260, 22);

            string[] names = { "GenerateHdr", "DetailsEnhance", "ToneCompress", "BlendAverage", "BlendHSAuto", "BlendHSAdjust", "BlendHSIntensive" };
            string[] texts = { "HDR image", "Details Enhancer", "Tone Compressor", "Average", "Fusion/Auto", "Fusion/Adjust", "Fusion/Intensive" };
            // Four boxes to a row: column i % 4, row i / 4. For i = 5 (Fusion/Adjust) that gives x
            // = 10 + 150 = 160 and y = 200 + 26 = 226.
            for (int i = 0; i < names.Length; i++)
                results[names[i]] = Place(new KCheckBox(), "chk" + names[i], texts[i], 10 + 150 * (i % 4), 200 + 26 * (i / 4), 145, 22);
            Place(chkFindSettings, "chkFindSettings", "Tone mapping settings from an .xmp file beside the photos", 10, 256, 420, 22);
            Place(chkAlign, "chkAlign", "Align images", 440, 256, 150, 22).Checked = true;

            Place(new Label(), "lblOutput", "Output folder:", 10, 290, 100, 22);
            Place(txtOutput, "txtOutput", null, 110, 288, 400, 22);
            Place(new KButton(), "btnBrowse", "Browse...", 520, 286, 110, 26).Click += delegate { txtOutput.Text = ChooseFolder(txtOutput.Text); };
            Place(new Label(), "lblFormats", "HDR / result format:", 10, 322, 130, 22);
            // StartBatch maps by index: 1 is OpenEXR and any other index is Radiance HDR, so the
            // item order matters.
            Place(cboHdrFormat, "cboHdrFormat", null, 140, 320, 120, 22).Items.AddRange(new object[] { "Radiance HDR", "OpenEXR" });
            // Index 0 is JPEG, 1 is 8-bit TIFF and 2 is 16-bit TIFF; StartBatch derives both the
            // type and the bit depth from this order.
            Place(cboLdrFormat, "cboLdrFormat", null, 270, 320, 120, 22).Items.AddRange(new object[] { "JPEG", "TIFF 8-bit", "TIFF 16-bit" });
            Place(new Label(), "lblJpegQuality", "JPEG quality:", 400, 322, 90, 22);
            Place(numJpegQuality, "numJpegQuality", null, 490, 320, 40, 22);
            numJpegQuality.MaxValue = 100;
            Place(new Label(), "lblNaming", "Names:", 10, 354, 130, 22);
            // The selected index is cast straight to BatchProcessor.ENamingType, so these items
            // must stay in that enum's order.
            Place(cboNaming, "cboNaming", null, 140, 352, 250, 22).Items.AddRange(new object[] { "First image's name", "Set number first (Set01_...)",
                "Set number first, short (01_...)", "Set number last (..._Set01)", "Set number last, short (..._01)", "Folder's name" });
            Place(new Label(), "lblSuffix", "Suffix:", 400, 354, 90, 22);
            Place(txtSuffix, "txtSuffix", null, 490, 352, 140, 22);
            // Choosing the first entries means no combo starts at index -1 when StartBatch reads
            // them.
            cboHdrFormat.SelectedIndex = cboLdrFormat.SelectedIndex = cboNaming.SelectedIndex = 0;

            btnStart = Place(new KButton(), "btnStart", "Start", 10, 388, 110, 26);
            btnStart.Click += delegate { StartBatch(); };
            btnStop = Place(new KButton(), "btnStop", "Stop", 130, 388, 110, 26);
            // Stop is enabled only after StartBatch has assigned batch, and BatchFinished disables
            // it again.
            btnStop.Click += delegate { batch.StopProcessing(); };
            btnStop.Enabled = false;
            Place(new KButton(), "btnClose", "Close", 520, 388, 110, 26).Click += delegate { Close(); };
            Place(prgSets, "prgSets", null, 10, 422, 620, 14);
            Place(prgStages, "prgStages", null, 10, 440, 620, 10);
            Place(lstMessages, "lstMessages", null, 10, 458, 720, 130);
            // Start is disabled only between a successful StartBatch and BatchFinished, so closing
            // during a run stops that run; events arriving later are dropped by OnWindow.
            FormClosing += delegate { if (!btnStart.Enabled) batch.StopProcessing(); };
        }

        /// <summary>
        /// Null text leaves the control's own text unchanged. The control is added to the form and
        /// returned as its own type so callers can chain a property or an event.
        /// </summary>
        private T Place<T>(T control, string name, string text, int x, int y, int width, int height) where T : Control
        {
            control.Name = name;
            if (text != null)
                control.Text = text;
            control.Bounds = new Rectangle(x, y, width, height);
            Controls.Add(control);
            return control;
        }

        private void AddFiles(string[] files)
        {
            if (files != null)
                lstInputs.Items.AddRange(files);
        }

        /// <summary>The folder's JPEG, TIFF and raw photos, by name.</summary>
        private void AddFolder()
        {
            // ChooseFolder returns its argument when the dialog is cancelled, so this returns only
            // when the chosen or starting path is empty.
            string folder = ChooseFolder(RegistryAccess.BatchSettings.SourcePath);
            if (folder.Length == 0)
                return;
            // Extensions are compared lower-case and without the dot ("IMG.JPG" gives "jpg"), so
            // the constant lists must hold them in that form.
            List<string> extensions = new List<string>(QuarevelConstants.JpegExtensions);
            extensions.AddRange(QuarevelConstants.TiffExtensions);
            extensions.AddRange(QuarevelConstants.RawExtensions);
            // Only files directly in the folder are read; subfolders are not searched.
            string[] files = Directory.GetFiles(folder);
            // Sorting by path keeps each folder's photos in name order, which the fixed-count
            // grouping in MakeSets depends on, since it cuts consecutive entries.
            Array.Sort(files);
            foreach (string file in files)
                if (extensions.Contains(Path.GetExtension(file).TrimStart('.').ToLowerInvariant()))
                    lstInputs.Items.Add(file);
        }

        /// <summary>
        /// Disposes the dialog and returns the picked path, or the given path unchanged when the
        /// dialog is not confirmed.
        /// </summary>
        private string ChooseFolder(string folder)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = folder;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : folder;
            }
        }

        /// <summary>The listed photos in sets: by the number given, or the sets BracketedSetFinder finds in their folders.</summary>
        private List<string> MakeSets(List<int> sizes)
        {
            // Appends one size per set to the caller's list; the sizes always add up to the length
            // of the returned list, and the batch reads consecutive runs of that list.
            List<string> files = new List<string>();
            foreach (object item in lstInputs.Items)
                files.Add(item.ToString());
            if (rdoImagesPerSet.Checked)
            {
                // Seven photos at 3 per set give i = 0, 3 and 6, so the sizes are 3, 3 and 1: the
                // last set keeps whatever is left.
                int perSet = Math.Max(1, numImagesPerSet.Value);
                for (int i = 0; i < files.Count; i += perSet)
                    sizes.Add(Math.Min(perSet, files.Count - i));
                return files;
            }
            // Each distinct folder of the listed photos is searched once.
            List<string> inSets = new List<string>(), folders = new List<string>();
            foreach (string file in files)
                if (!folders.Contains(Path.GetDirectoryName(file)))
                    folders.Add(Path.GetDirectoryName(file));
            foreach (string folder in folders)
                foreach (PhotoImage[] set in new BracketedSetFinder(10, 2, 9, true).GetSets(folder))
                {
                    string[] names = Array.ConvertAll(set, delegate (PhotoImage photo) { return photo.FileName; });
                    // A found set is kept only when every one of its files is in the list,
                    // compared as exact strings. Listed photos that fall into no kept set are left
                    // out of the batch.
                    if (Array.TrueForAll(names, files.Contains))
                    {
                        inSets.AddRange(names);
                        sizes.Add(names.Length);
                    }
                }
            // May be empty; StartBatch then returns without starting anything.
            return inSets;
        }

        private void StartBatch()
        {
            List<int> sizes = new List<int>();
            List<string> files = MakeSets(sizes);
            // Old messages are cleared even when nothing is started.
            lstMessages.Items.Clear();
            // With no sets or no output folder, nothing starts and no message explains why.
            if (sizes.Count == 0 || txtOutput.Text.Length == 0)
                return;
            // The batch writes the tone mapping settings file into the output folder before the first set.
            Directory.CreateDirectory(txtOutput.Text);

            batch = new BatchProcessor();
            batch.InputImages = files.ToArray();
            batch.NumberOfImagesInSet = sizes.ToArray();
            batch.GenerateHdr = results["GenerateHdr"].Checked;
            batch.DetailsEnhance = results["DetailsEnhance"].Checked;
            batch.ToneCompress = results["ToneCompress"].Checked;
            batch.BlendAverage = results["BlendAverage"].Checked;
            batch.BlendHSAuto = results["BlendHSAuto"].Checked;
            batch.BlendHSAdjust = results["BlendHSAdjust"].Checked;
            batch.BlendHSIntensive = results["BlendHSIntensive"].Checked;
            batch.DetailsEnhancerSettings = detailsEnhancer;
            batch.ToneCompressorSettings = toneCompressor;
            // One checkbox drives both the Details Enhancer and the Tone Compressor settings
            // search.
            batch.FindDetailsEnhancerSettingsFromFile = batch.FindToneCompressorSettingsFromFile = chkFindSettings.Checked;
            batch.AlignImages = chkAlign.Checked;
            batch.OutputPath = txtOutput.Text;
            // With index 2 (TIFF 16-bit) the three lines give TIFF with LdrBits 16; with index 0
            // they give JPEG with LdrBits 8.
            batch.HdrSaveType = cboHdrFormat.SelectedIndex == 1 ? EImageFormatType.OPENEXR : EImageFormatType.HDR;
            batch.LdrSaveType = cboLdrFormat.SelectedIndex == 0 ? EImageFormatType.JPEG : EImageFormatType.TIFF;
            batch.LdrBits = cboLdrFormat.SelectedIndex == 2 ? 16 : 8;
            batch.JpegQuality = numJpegQuality.Value;
            // Relies on the cboNaming item order matching the enum.
            batch.NamingType = (BatchProcessor.ENamingType)cboNaming.SelectedIndex;
            batch.NamingSuffix = txtSuffix.Text;

            // The batch runs on a pool thread: its events are shown on the window's thread.
            batch.BatchProgressing += delegate (string text, ELoggingType type)
            {
                // Only Normal messages are listed; each line of a multi-line text becomes its own
                // entry, and the list scrolls to the last one.
                if (type == ELoggingType.Normal)
                    OnWindow(delegate { lstMessages.Items.AddRange(text.Split('\n')); lstMessages.TopIndex = lstMessages.Items.Count - 1; });
            };
            // The global progress drives the sets bar and the local progress drives the stages
            // bar.
            batch.BatchProgressedGlobally += delegate (int value, int max) { OnWindow(delegate { ShowProgress(prgSets, value, max); }); };
            batch.BatchProgressedLocally += delegate (int value, int max) { OnWindow(delegate { ShowProgress(prgStages, value, max); }); };
            // Re-enabling Start also clears the running state that FormClosing checks.
            batch.BatchFinished += delegate { OnWindow(delegate { btnStart.Enabled = true; btnStop.Enabled = false; }); };
            // Disabling Start before starting marks the batch as running for FormClosing.
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            batch.StartProcess(null);
        }

        /// <summary>
        /// BeginInvoke queues the action on the window's thread without waiting; once the form is
        /// disposed, the action is dropped.
        /// </summary>
        private void OnWindow(MethodInvoker action)
        {
            if (!IsDisposed)
                BeginInvoke(action);
        }

        /// <summary>
        /// Max(1, max) keeps a zero maximum from giving an empty range, and Value is capped at the
        /// maximum. With max 0 and value 0 the bar gets Maximum 1 and Value 0; with value 5 and max
        /// 3 it gets Value 3.
        /// </summary>
        private static void ShowProgress(ProgressBar bar, int value, int max)
        {
            bar.Maximum = Math.Max(1, max);
            bar.Value = Math.Min(value, bar.Maximum);
        }
    }
}
