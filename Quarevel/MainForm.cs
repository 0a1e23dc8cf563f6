/*
 * Holds either a bracketed set of photos or a single HDR image, and runs tone mapping or fusion on
 * it in two ways. Previews run on reduced copies synchronously on the UI thread; full-size runs go
 * through Run on the processor's own thread. ShowMethod swaps in the chosen method's panel and a
 * new PresetControl, which holds the settings history. Panel edits become new history entries
 * (PanelSettingsChanged), and history changes are written back into the panel (ApplyToPanel), with
 * applyingSettings stopping that write-back from being recorded again. The method field stores
 * either an EToneMappingMethod or an EBlendingType value as an int, and IsFusion tells them apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using ZaltaNix;
using ZaltaNix.Blending;
using ZaltaNix.ToneMapping;
using ZaltaNix.Win32.Dialogs;

namespace Quarevel
{
    /// <summary>
    /// The main window: a skinned KForm holding the image view, the command buttons and the settings column.
    /// </summary>
    public partial class MainForm : KForm
    {
        /// <summary>
        /// Passed to GetProportionalSize for preview copies; a photo whose proportional width is
        /// not smaller keeps its size.
        /// </summary>
        private const int PreviewSide = 800;

        private ScrollableDisplayableImageControl imageView;
        private FlowLayoutPanel buttonBar;
        private Panel settingsColumn;
        /// <summary>
        /// Its Notifier is handed to each processor started by Run, and its Stop button stops
        /// whichever processor is running.
        /// </summary>
        private ProgressControl progressControl;

        private KComboBox cbxFusionType;
        private PresetControl presetControl;
        private Control methodPanel;
        private DetailsEnhancerControl detailsEnhancerControl;
        private AdjustSlidersControl adjustSlidersControl;
        private IntensiveSlidersControl intensiveSlidersControl;
        private TwoImagesControl twoImagesControl;
        /// <summary>
        /// True only while ApplyToPanel writes values into a panel; PanelSettingsChanged ignores
        /// changes during that time, so the write-back does not become another history entry.
        /// </summary>
        private bool applyingSettings;

        /// <summary>
        /// Null when a single HDR file was opened; otherwise the photos of the open set, in the
        /// order they were opened.
        /// </summary>
        private PhotoImage[] bracketedSet;
        /// <summary>
        /// Set by opening an HDR file, by GenerateHdr or by the mirror-ball unwrap.
        /// </summary>
        private PhotoImage hdrImage;
        /// <summary>
        /// The last full-size output, or null; opening files or making a new HDR image clears it,
        /// and SaveAs prefers it over hdrImage.
        /// </summary>
        private PhotoImage resultImage;
        private XmpSettings resultSettings;
        /// <summary>
        /// Reduced copy of hdrImage, built lazily by RunPreview; nulling it makes the next preview
        /// rebuild it from the current HDR image.
        /// </summary>
        private PhotoImage previewHdr;
        /// <summary>
        /// Reduced copies of the set, built lazily by PreviewSet; OpenFiles clears it.
        /// </summary>
        private PhotoImage[] previewSet;
        /// <summary>
        /// Preview width divided by source width, or 1 when no reduction happened. The HDR preview
        /// and the set preview share this field, so the most recent reduction decides the value.
        /// </summary>
        private float previewRatio;
        /// <summary>
        /// Non-null from Run until its completion callback runs on the UI thread; the progress Stop
        /// button uses it.
        /// </summary>
        private PhotoProcessor runningProcessor;
        /// <summary>
        /// Zero until a method is chosen.
        /// </summary>
        private int method;

        /// <summary>
        /// The fusion types in the order of the Fusion choice.
        /// </summary>
        private static readonly EBlendingType[] FusionTypes = new EBlendingType[] {
            EBlendingType.HdrStackAdjust, EBlendingType.HdrStackIntensive, EBlendingType.HdrStack,
            EBlendingType.Average, EBlendingType.HdrStack2Images };

        public MainForm()
        {
            Text = "Quarevel HDR";
            Size = new Size(1100, 760);
            StartPosition = FormStartPosition.CenterScreen;

            imageView = new ScrollableDisplayableImageControl();
            imageView.Name = "imageView";
            imageView.Dock = DockStyle.Fill;

            settingsColumn = new Panel();
            settingsColumn.Dock = DockStyle.Right;
            settingsColumn.Width = 300;
            settingsColumn.AutoScroll = true;

            progressControl = new ProgressControl();
            progressControl.Dock = DockStyle.Bottom;
            // Stop only acts while a processor started by Run is still running.
            progressControl.StopButtonClicked += delegate { if (runningProcessor != null) runningProcessor.StopProcessing(); };
            settingsColumn.Controls.Add(progressControl);

            buttonBar = new FlowLayoutPanel();
            buttonBar.Dock = DockStyle.Top;
            buttonBar.AutoSize = true;
            AddButton("Open", delegate { OpenFiles(OpenPhotoDialog.OpenFiles(OpenPhotoDialog.EFileDialogType.OpenMenu)); });
            AddButton("Generate HDR", delegate { GenerateHdr(); });
            AddButton("Details Enhancer", delegate { ShowMethod((int)EToneMappingMethod.DetailsEnhancer); });
            AddButton("Tone Compressor", delegate { ShowMethod((int)EToneMappingMethod.ToneCompressor); });
            // Math.Max guards index -1; the index selects from FusionTypes, so "Average" (index 3)
            // runs EBlendingType.Average.
            AddButton("Fusion", delegate { ShowMethod((int)FusionTypes[Math.Max(0, cbxFusionType.SelectedIndex)]); });
            cbxFusionType = new KComboBox();
            cbxFusionType.Name = "cbxFusionType";
            cbxFusionType.Width = 110;
            // This item order must match FusionTypes position by position.
            cbxFusionType.Items.AddRange(new object[] { "Adjust", "Intensive", "Auto", "Average", "Two images" });
            cbxFusionType.SelectedIndex = 0;
            buttonBar.Controls.Add(cbxFusionType);
            AddButton("Process", delegate { Process(); });
            AddButton("Undo", delegate { if (presetControl != null) presetControl.Undo(); });
            AddButton("Redo", delegate { if (presetControl != null) presetControl.Redo(); });
            AddButton("Save as", delegate { SaveAs(); });
            // Details Enhancer settings come from its panel once that panel exists. Tone
            // Compressor settings are passed only while that is the current method; otherwise null
            // makes BatchForm use its defaults.
            AddButton("Batch", delegate { new BatchForm(detailsEnhancerControl == null ? null : detailsEnhancerControl.CurrentSettings, method == (int)EToneMappingMethod.ToneCompressor ? CurrentSettings as ToneMappingSettings : null).Show(this); });
            AddToolButtons();

            // The filling view is added first so that the bar and the column, added later, claim
            // their edges before the view fills the remaining space.
            Controls.Add(imageView);
            Controls.Add(settingsColumn);
            Controls.Add(buttonBar);
        }

        /// <summary>
        /// The buttons of the other tools (MainForm.Tools.cs).
        /// </summary>
        partial void AddToolButtons();

        /// <summary>
        /// Shows the thumbnails of the open bracketed set (MainForm.Tools.cs).
        /// </summary>
        partial void ShowThumbnails();

        /// <summary>
        /// The name drops spaces from the text: "Save as" gives "btnSaveas".
        /// </summary>
        private void AddButton(string text, EventHandler click)
        {
            KButton button = new KButton(ECustomControlType.Standard);
            button.Name = "btn" + text.Replace(" ", "");
            button.Text = text;
            button.Size = new Size(110, 26);
            button.Click += click;
            buttonBar.Controls.Add(button);
        }

        #region Open and show
        /// <summary>
        /// Several photos are a bracketed set, one HDR file an HDR image; the photo the set's own rule picks is shown.
        /// </summary>
        public void OpenFiles(string[] files)
        {
            if (files == null || files.Length == 0)
                return;
            try
            {
                PhotoImage[] photos = new PhotoImage[files.Length];
                for (int i = 0; i < files.Length; i++)
                    photos[i] = new PhotoImage(files[i], false);

                // Results and preview copies belong to the previous source, so they are dropped
                // before the new one is taken.
                resultImage = null;
                previewHdr = null;
                previewSet = null;
                // Only one HDR file takes this path; a single ordinary photo becomes a set of one.
                if (photos.Length == 1 && photos[0].IsHdr)
                {
                    bracketedSet = null;
                    // With bracketedSet null, ShowThumbnails hides the strip.
                    ShowThumbnails();
                    hdrImage = photos[0];
                    hdrImage.LoadBuffer();
                    ShowPhoto(hdrImage);
                }
                else
                {
                    bracketedSet = photos;
                    hdrImage = null;
                    ShowThumbnails();
                    // The generator is only asked for MedianPhotoIndex here and is not run; that
                    // file is then opened as a fresh PhotoImage for display.
                    HdrGenerator set = new HdrGenerator();
                    set.InputPhotos = photos;
                    ShowPhoto(new PhotoImage(files[set.MedianPhotoIndex]));
                }
            }
            catch (QuarevelException ex)
            {
                // The error names all chosen files, because the failing one is not singled out.
                ShowError(ex, String.Join(", ", files));
            }
        }

        /// <summary>
        /// Shows a photo in the image view: HDR images through the code's gamma display, 16-bit ones reduced to 8 bits.
        /// </summary>
        public void ShowPhoto(PhotoImage photo)
        {
            // The object passed in is never changed; for 16-bit photos the view gets a separate
            // 8-bit PhotoImage built on the photo's buffer.
            PhotoImage display = photo;
            if (photo.IsHdr)
                display = ImageBrowserElement.ApplyGammaToHdr(photo);
            else if (photo.BitsPerSample == 16)
            {
                display = new PhotoImage(photo.Width, photo.Height, photo.SamplesPerPixel, 16);
                display.ImageBuffer = photo.ImageBuffer;
                display.ReduceBitDepth(false, 8);
            }
            imageView.SetPhotoImage(display);
            imageView.AllowDragging = true;
        }

        public PhotoImage ShownPhoto
        {
            get { return imageView.Photo; }
        }

        /// <summary>
        /// Only a QuarevelException gets the full message with the file name; any other exception
        /// shows just its Message. fileName may be null, as it is from RunPreview.
        /// </summary>
        private void ShowError(Exception ex, string fileName)
        {
            QuarevelException qex = ex as QuarevelException;
            string message = qex != null ? qex.GetFullErrorMessage(fileName) : ex.Message;
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion

        #region Processing
        /// <summary>
        /// Runs a processor on its own thread, with its progress in the settings column; done runs on the UI thread.
        /// </summary>
        private void Run(PhotoProcessor processor, MethodInvoker done)
        {
            // Set before starting so that the Stop button can reach the processor while it runs.
            runningProcessor = processor;
            processor.ProgressMeter = progressControl.Notifier;
            // The completion callback is queued onto the UI thread with BeginInvoke. Only
            // Successful runs done and only Failed shows an error; any other state just clears
            // runningProcessor.
            processor.StartProcess(delegate (IProcess process, EProcessDoneState state)
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    runningProcessor = null;
                    if (state == EProcessDoneState.Successful)
                        done();
                    else if (state == EProcessDoneState.Failed)
                        ShowError(processor.LastException, processor.GetFirstFileName());
                });
            });
        }

        public HdrGenerator CreateHdrGenerator()
        {
            HdrGenerator generator = new HdrGenerator();
            generator.InputPhotos = bracketedSet;
            // Generation from the main window always aligns the photos.
            generator.AlignImages = true;
            return generator;
        }

        private void GenerateHdr()
        {
            // A single photo, or no set at all, cannot make an HDR image.
            if (bracketedSet == null || bracketedSet.Length < 2)
                return;
            HdrGenerator generator = CreateHdrGenerator();
            // Any answer other than NoChange stops generation with a message, before a thread is
            // started.
            if (generator.ExifMissing() != EExposureInfo.NoChange)
            {
                MessageBox.Show(this, LocalText.TextMsgBatchErrev, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Run(generator, delegate
            {
                // The new HDR image replaces the old one, and the cleared result and previewHdr
                // make the next preview start from it.
                hdrImage = generator.OutputPhoto;
                resultImage = null;
                previewHdr = null;
                ShowPhoto(hdrImage);
            });
        }
        #endregion

        #region Methods, previews and full size
        private bool IsFusion
        {
            // Because method holds either enum as an int, this requires every fusion type in use
            // to be at least Average and every tone mapping method to be below it.
            get { return method >= (int)EBlendingType.Average; }
        }

        /// <summary>
        /// Shows the preset menu and the panel of a tone mapping method or fusion type, then its preview.
        /// </summary>
        public void ShowMethod(int newMethod)
        {
            // The old preset control and panel are removed before the new ones are added, so the
            // column holds one pair at a time.
            method = newMethod;
            if (presetControl != null)
                settingsColumn.Controls.Remove(presetControl);
            if (methodPanel != null)
                settingsColumn.Controls.Remove(methodPanel);

            XmpSettings settings = null;
            // Methods without a case below, such as Tone Compressor, Auto and Average, get only
            // the preset control.
            methodPanel = null;
            switch (method)
            {
                case (int)EToneMappingMethod.DetailsEnhancer:
                    // Created once and then reused, so its values survive switching to another
                    // method and back; its settings also seed the preset control.
                    if (detailsEnhancerControl == null)
                    {
                        detailsEnhancerControl = new DetailsEnhancerControl(true);
                        detailsEnhancerControl.SettingsChanged += PanelSettingsChanged;
                    }
                    methodPanel = detailsEnhancerControl;
                    settings = detailsEnhancerControl.CurrentSettings;
                    break;
                case (int)EBlendingType.HdrStackAdjust:
                    if (adjustSlidersControl == null)
                    {
                        adjustSlidersControl = new AdjustSlidersControl();
                        adjustSlidersControl.SettingsChanged += PanelSettingsChanged;
                    }
                    methodPanel = adjustSlidersControl;
                    break;
                case (int)EBlendingType.HdrStackIntensive:
                    if (intensiveSlidersControl == null)
                    {
                        intensiveSlidersControl = new IntensiveSlidersControl();
                        intensiveSlidersControl.SettingsChanged += PanelSettingsChanged;
                    }
                    methodPanel = intensiveSlidersControl;
                    break;
                case (int)EBlendingType.HdrStack2Images:
                    // Unlike the other panels, this one is rebuilt on every switch from the
                    // reduced copies, and only when the set has at least two photos.
                    if (bracketedSet != null && bracketedSet.Length >= 2)
                    {
                        twoImagesControl = new TwoImagesControl(PreviewSet);
                        // A change of the chosen images is recorded like any other panel edit.
                        twoImagesControl.SelectionChanged += delegate { PanelSettingsChanged(true); };
                        methodPanel = twoImagesControl;
                    }
                    break;
            }
            // Methods whose panel supplies no settings start from their Sticky settings, the ones
            // ShowResult saves after a full-size run.
            if (settings == null)
                settings = IsFusion ? (XmpSettings)new BlendingSettings((EBlendingType)method, XmpSettings.ESettingsType.Sticky)
                    : new ToneMappingSettings((EToneMappingMethod)method, XmpSettings.ESettingsType.Sticky);

            presetControl = new PresetControl(method, settings);
            presetControl.Name = "presetControl";
            presetControl.Dock = DockStyle.Top;
            presetControl.SettingsChanged += PresetSettingsChanged;
            // Both are docked to the top and the later-added preset control docks first, so it
            // sits above the panel.
            if (methodPanel != null)
            {
                methodPanel.Dock = DockStyle.Top;
                settingsColumn.Controls.Add(methodPanel);
            }
            settingsColumn.Controls.Add(presetControl);
            // The panel is loaded before the preview, so the first preview uses the history's
            // current entry.
            ApplyToPanel(settings);
            RunPreview();
        }

        /// <summary>
        /// The settings of the current method: the preset control's current entry.
        /// </summary>
        public XmpSettings CurrentSettings
        {
            // Null until ShowMethod has run once.
            get { return presetControl == null ? null : presetControl.CurrentSetting; }
        }

        public PresetControl Presets
        {
            get { return presetControl; }
        }

        public Control MethodPanel
        {
            get { return methodPanel; }
        }

        /// <summary>
        /// A panel's values changed: they become a new entry of the settings history and the preview reruns.
        /// </summary>
        private void PanelSettingsChanged(bool manual)
        {
            // Ignores writes made by ApplyToPanel, and any change before a method has been chosen.
            if (applyingSettings || presetControl == null)
                return;
            // For the Details Enhancer, the panel holds the edited values; every other method
            // starts from the current history entry, copied so that entry stays unchanged.
            XmpSettings settings = method == (int)EToneMappingMethod.DetailsEnhancer
                ? (XmpSettings)detailsEnhancerControl.CurrentSettings : CurrentSettings;
            settings = settings.GetCopy();
            // Null for tone mapping settings; it is used only in the fusion-panel branches below.
            BlendingSettings blending = settings as BlendingSettings;
            if (methodPanel == adjustSlidersControl && adjustSlidersControl != null)
            {
                blending.AdjustBlendingPoint = adjustSlidersControl.BlendingPoint;
                blending.AdjustColorSaturation = adjustSlidersControl.ColorSaturation;
                blending.AdjustAccentuation = adjustSlidersControl.Accentuation;
                blending.AdjustShadows = adjustSlidersControl.Shadows;
                blending.AdjustWhiteClip = adjustSlidersControl.WhiteClip;
                blending.AdjustBlackClip = adjustSlidersControl.BlackClip;
                blending.AdjustMidtone = adjustSlidersControl.Midtone;
                blending.Is360 = adjustSlidersControl.Is360;
            }
            else if (methodPanel == intensiveSlidersControl && intensiveSlidersControl != null)
            {
                blending.IntensiveStrength = intensiveSlidersControl.Strength;
                blending.IntensiveColorSaturation = intensiveSlidersControl.ColorSaturation;
                blending.IntensiveRadius = intensiveSlidersControl.Radius;
            }
            else if (methodPanel == twoImagesControl && twoImagesControl != null)
            {
                blending.TwoImagesIndexImage1 = twoImagesControl.GetIndexImage1();
                blending.TwoImagesIndexImage2 = twoImagesControl.GetIndexImage2();
            }
            // The edited copy becomes the newest history entry, so Undo returns to the previous
            // one.
            presetControl.AddSettingsToList(settings);
            RunPreview();
        }

        /// <summary>
        /// A preset, a settings file, undo or redo chose other settings: the panel shows them and the preview reruns.
        /// </summary>
        private void PresetSettingsChanged(bool manual)
        {
            ApplyToPanel(CurrentSettings);
            RunPreview();
        }

        private void ApplyToPanel(XmpSettings settings)
        {
            // try/finally clears the flag even if a setter throws; otherwise every later panel
            // edit would be ignored.
            applyingSettings = true;
            try
            {
                if (methodPanel == detailsEnhancerControl && detailsEnhancerControl != null)
                    detailsEnhancerControl.CurrentSettings = (ToneMappingSettings)settings.GetCopy();
                else if (methodPanel == adjustSlidersControl && adjustSlidersControl != null)
                    adjustSlidersControl.SetSliderValuesFromSettings((BlendingSettings)settings);
                else if (methodPanel == intensiveSlidersControl && intensiveSlidersControl != null)
                    intensiveSlidersControl.SetSliderValuesFromSettings((BlendingSettings)settings);
                else if (methodPanel == twoImagesControl && twoImagesControl != null)
                {
                    twoImagesControl.IndexImage2 = ((BlendingSettings)settings).TwoImagesIndexImage2;
                    twoImagesControl.IndexImage1 = ((BlendingSettings)settings).TwoImagesIndexImage1;
                }
            }
            finally
            {
                applyingSettings = false;
            }
        }

        /// <summary>
        /// Runs the current method on reduced copies and shows the preview.
        /// </summary>
        public void RunPreview()
        {
            // No method chosen means nothing to preview.
            if (presetControl == null)
                return;
            try
            {
                if (IsFusion)
                {
                    if (bracketedSet == null)
                        return;
                    // Runs synchronously on the reduced set, with previewRatio telling the blender
                    // how much smaller the copies are.
                    Blender blender = CreateBlender(PreviewSet);
                    blender.IsPreview = true;
                    blender.PreviewToSourceRatio = previewRatio;
                    blender.ExecuteProcess();
                    ShowPhoto(blender.OutputPhoto);
                }
                else
                {
                    if (hdrImage == null)
                        return;
                    if (previewHdr == null)
                    {
                        // Built once per HDR image; later previews reuse the same reduced copy
                        // until a new source clears it.
                        previewHdr = new PhotoImage(hdrImage);
                        previewHdr.ImageBuffer = hdrImage.GetImageBufferCopy();
                        previewRatio = ReduceForPreview(previewHdr);
                        previewHdr.SetHdrPixelDimensions();
                    }
                    ToneMapper toneMapper = CreateToneMapper(previewHdr);
                    toneMapper.IsPreview = true;
                    toneMapper.PreviewToSourceRatio = previewRatio;
                    toneMapper.ExecuteProcess();
                    ShowPhoto(toneMapper.OutputPhoto);
                    // Only the Details Enhancer panel has a histogram, and it is updated only when
                    // the tone mapper produced one.
                    if (methodPanel != null && methodPanel == detailsEnhancerControl && toneMapper.Histogram != null)
                        detailsEnhancerControl.Histogram.Values = toneMapper.Histogram;
                }
            }
            catch (QuarevelException ex)
            {
                // No file name is known for a preview failure.
                ShowError(ex, null);
            }
        }

        /// <summary>
        /// Reduced copies of the set's photos, loaded: the fusion previews and the two-images lists use them.
        /// </summary>
        private PhotoImage[] PreviewSet
        {
            get
            {
                // Reads bracketedSet, so callers must check that a set is open. previewRatio ends
                // as the last photo's ratio, which fits all photos only when they share one size.
                if (previewSet == null)
                {
                    previewSet = new PhotoImage[bracketedSet.Length];
                    for (int i = 0; i < previewSet.Length; i++)
                    {
                        previewSet[i] = new PhotoImage(bracketedSet[i].FileName);
                        previewRatio = ReduceForPreview(previewSet[i]);
                    }
                }
                return previewSet;
            }
        }

        private static float ReduceForPreview(PhotoImage photo)
        {
            // If the proportional size is 800 wide for a 4000-wide photo, the ratio is 0.2 and the
            // photo is resized. A width already at or below the proportional width returns 1 and
            // leaves the photo untouched.
            Size size = QuarevelLib.GetProportionalSize(photo.Size, PreviewSide);
            if (size.Width >= photo.Width)
                return 1f;
            float ratio = (float)size.Width / photo.Width;
            photo.Resize(size, false);
            return ratio;
        }

        public ToneMapper CreateToneMapper(PhotoImage input)
        {
            // The tone mapper uses the current method and the input's document type, then takes
            // the current history entry.
            ToneMapper toneMapper = new ToneMapper((EToneMappingMethod)method, input.DocumentType);
            toneMapper.InputPhoto = input;
            toneMapper.ApplySettings(CurrentSettings);
            return toneMapper;
        }

        public Blender CreateBlender(PhotoImage[] inputs)
        {
            Blender blender = new Blender((EBlendingType)method);
            blender.InputPhotos = inputs;
            // Fusion uses the same current history entry, cast to the fusion type in method.
            blender.ApplySettings(CurrentSettings);
            return blender;
        }

        /// <summary>
        /// Runs the current method on the full-size image; a large HDR file goes through LargeFileToneMapper.
        /// </summary>
        private void Process()
        {
            // No method chosen means nothing to process.
            if (presetControl == null)
                return;
            if (IsFusion)
            {
                if (bracketedSet == null)
                    return;
                // Full-size fusion works on the original photos, not on the reduced copies.
                Blender blender = CreateBlender(bracketedSet);
                Run(blender, delegate { ShowResult(blender.OutputPhoto); });
            }
            else if (hdrImage != null && hdrImage.IsLargeFile && hdrImage.FileName != null && File.Exists(hdrImage.FileName))
            {
                string destination = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(hdrImage.FileName) + "_tonemapped.tif");
                LargeFileToneMapper toneMapper = new LargeFileToneMapper((EToneMappingMethod)method, hdrImage.FileName, destination, EImageFormatType.TIFF);
                toneMapper.InputPhoto = hdrImage;
                toneMapper.ApplySettings(CurrentSettings);
                // The output path is added to the stored list of temporary files, starting a new
                // list when none is stored yet.
                RegistryAccess.TemporaryFiles = new List<string>(RegistryAccess.TemporaryFiles ?? new string[0]) { destination }.ToArray();
                Run(toneMapper, delegate
                {
                    // The result is read back from the written TIFF, and the settings used are
                    // attached to it.
                    PhotoImage result = new PhotoImage(destination);
                    result.ToneMappingSettings = toneMapper.CurrentSettings.GetParams();
                    ShowResult(result);
                });
            }
            else if (hdrImage != null)
            {
                // Every other HDR image is tone mapped in memory at full size.
                ToneMapper toneMapper = CreateToneMapper(hdrImage);
                Run(toneMapper, delegate { ShowResult(toneMapper.OutputPhoto); });
            }
        }

        /// <summary>
        /// Shows a full-size result; its settings become the method's previous (sticky) ones and go with the saved image.
        /// </summary>
        private void ShowResult(PhotoImage result)
        {
            // A copy is kept so that later history changes do not alter what SaveAs embeds; saving
            // it as sticky makes it the method's starting settings in ShowMethod.
            resultImage = result;
            resultSettings = CurrentSettings.GetCopy();
            resultSettings.SaveSticky();
            ShowPhoto(result);
        }
        #endregion

        #region Save
        private void SaveAs()
        {
            // A full-size result is saved in preference to the HDR image.
            PhotoImage photo = resultImage ?? hdrImage;
            if (photo == null)
                return;

            string filter = photo.IsHdr ? QuarevelConstants.FileFilterSaveHdr
                : photo.BitsPerSample == 16 ? QuarevelConstants.FileFilterSave16bit : QuarevelConstants.FileFilterSave8bit;
            SavePanelControl panel = new SavePanelControl(!photo.IsHdr);
            // Backslashes become slashes so that only the last name of a Windows-style path is
            // kept ("C:\a\b.jpg" gives "b"); an unnamed photo is offered as "untitled". The '|'
            // filter is rewritten as NUL-separated pairs ending in an extra NUL, the Win32 filter
            // format.
            SaveFileDialogCustom dialog = new SaveFileDialogCustom(photo.IsHdr ? "hdr" : "jpg",
                Path.GetFileNameWithoutExtension((photo.FileName ?? "untitled").Replace('\\', '/')), filter.Replace('|', '\0') + "\0", panel);
            dialog.InitialPath = RegistryAccess.LastOpenDirectory;
            dialog.FilterIndex = 1;
            if (dialog.Show(this))
            {
                string fileName = dialog.FileNames[0];
                // The dialog's values are read before Dispose.
                int filterIndex = dialog.FilterIndex;
                // The program to open with is used only when export is enabled in the settings.
                string program = RegistryAccess.ExportEnabled ? panel.ExportProgram : null;
                dialog.Dispose();
                try
                {
                    // Settings are embedded only in a full-size result whose settings were kept,
                    // never in the HDR image.
                    if (RegistryAccess.SaveSettingsWithImage && photo == resultImage && resultSettings != null)
                        QuarevelLib.InsertXmpData(resultSettings.MethodNumber, resultSettings.GetParams(), photo);
                    // The saved file is opened only when Save reports success.
                    if (SavePhoto(photo, fileName, filterIndex) && program != null)
                        OpenWith(program, fileName);
                }
                catch (QuarevelException ex)
                {
                    ShowError(ex, fileName);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // No program could open the saved file; the reason shows instead.
                    ShowError(ex, fileName);
                }
            }
            else
                dialog.Dispose();
        }

        /// <summary>
        /// Opens a saved file with the program chosen in the save dialog, or with the system's viewer.
        /// </summary>
        public static void OpenWith(string program, string fileName)
        {
            // The default-viewer key opens the file in the system viewer; any other value is run
            // as a program, with the path quoted so that spaces survive.
            if (program == ExportControl.DefaultViewerKey)
                MiscUtils.OpenUrlInBrowser(fileName);
            else
                System.Diagnostics.Process.Start(program, "\"" + fileName + "\"");
        }

        /// <summary>
        /// Saves in the format the file's extension names; for a 16-bit photo the 8-bit TIFF type and JPEG go through From16To8.
        /// </summary>
        public static bool SavePhoto(PhotoImage photo, string fileName, int filterIndex)
        {
            EImageFormatType format;
            // The extension is lower-cased, so ".TIF" matches; ".jpg" and any unlisted extension
            // fall to JPEG.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".hdr": format = EImageFormatType.HDR; break;
                case ".exr": format = EImageFormatType.EXR; break;
                case ".bmp": format = EImageFormatType.BMP; break;
                case ".tif":
                // An HDR photo saved as TIFF uses the 32-bit TIFF type.
                case ".tiff": format = photo.IsHdr ? EImageFormatType.TIFF32 : EImageFormatType.TIFF; break;
                default: format = EImageFormatType.JPEG; break;
            }
            // Set on the photo passed in, before any copy, so that photo keeps the new file name.
            photo.FileName = fileName;
            // A 16-bit photo saved as "a.tif" with filter 1 stays 16-bit; with filter 2, or as
            // "a.jpg", it is reduced to 8 bits.
            if (photo.BitsPerSample == 16 && (format != EImageFormatType.TIFF || filterIndex == 2))
            {
                // A shallow copy is saved in 8 bits, so the photo keeps its own depth for later saves.
                photo = (PhotoImage)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(photo, null);
                photo.From16To8();
            }
            // SaveAs uses this result to decide whether to open the file.
            return photo.Save(format);
        }
        #endregion
    }
}
