using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using AldeFen;
using AldeFen.Processing;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using ZaltaNix;
using ZaltaNix.Win32.Dialogs;

namespace Quarevel
{
    /// <summary>
    /// The main window: a skinned KForm holding the image view, the command buttons and the settings column.
    /// </summary>
    public class MainForm : KForm
    {
        private const int PreviewSide = 800;

        private ScrollableDisplayableImageControl imageView;
        private FlowLayoutPanel buttonBar;
        private Panel settingsColumn;
        private ProgressControl progressControl;

        private PhotoImage[] bracketedSet;
        private PhotoImage hdrImage;
        private PhotoImage resultImage;
        private PhotoProcessor runningProcessor;

        public MainForm()
        {
            Text = "Quarevel HDR";
            Size = new Size(1100, 760);
            StartPosition = FormStartPosition.CenterScreen;

            imageView = new ScrollableDisplayableImageControl();
            imageView.Dock = DockStyle.Fill;
            imageView.AllowDragging = true;

            settingsColumn = new Panel();
            settingsColumn.Dock = DockStyle.Right;
            settingsColumn.Width = 300;
            settingsColumn.AutoScroll = true;

            progressControl = new ProgressControl();
            progressControl.Dock = DockStyle.Bottom;
            progressControl.StopButtonClicked += delegate { if (runningProcessor != null) runningProcessor.StopProcessing(); };
            settingsColumn.Controls.Add(progressControl);

            buttonBar = new FlowLayoutPanel();
            buttonBar.Dock = DockStyle.Top;
            buttonBar.AutoSize = true;
            AddButton("Open", delegate { OpenFiles(OpenPhotoDialog.OpenFiles(OpenPhotoDialog.EFileDialogType.OpenMenu)); });
            AddButton("Generate HDR", delegate { GenerateHdr(); });
            AddButton("Save as", delegate { SaveAs(); });

            Controls.Add(imageView);
            Controls.Add(settingsColumn);
            Controls.Add(buttonBar);
        }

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

                resultImage = null;
                if (photos.Length == 1 && photos[0].IsHdr)
                {
                    bracketedSet = null;
                    hdrImage = photos[0];
                    hdrImage.LoadBuffer();
                    ShowPhoto(hdrImage);
                }
                else
                {
                    bracketedSet = photos;
                    hdrImage = null;
                    HdrGenerator set = new HdrGenerator();
                    set.InputPhotos = photos;
                    ShowPhoto(new PhotoImage(files[set.MedianPhotoIndex]));
                }
            }
            catch (QuarevelException ex)
            {
                ShowError(ex, String.Join(", ", files));
            }
        }

        /// <summary>
        /// Shows a photo in the image view: HDR images through the code's gamma display, 16-bit ones by their high bytes.
        /// </summary>
        public void ShowPhoto(PhotoImage photo)
        {
            PhotoImage display = photo;
            if (photo.IsHdr)
                display = ImageBrowserElement.ApplyGammaToHdr(photo);
            else if (photo.BitsPerSample == 16)
            {
                byte[] buffer16 = photo.ImageBuffer;
                byte[] buffer8 = new byte[buffer16.Length / 2];
                for (int i = 0; i < buffer8.Length; i++)
                    buffer8[i] = buffer16[2 * i + 1];
                display = new PhotoImage(photo.Width, photo.Height, photo.SamplesPerPixel, 8);
                display.ImageBuffer = buffer8;
            }
            imageView.SetPhotoImage(display);
        }

        public PhotoImage ShownPhoto
        {
            get { return imageView.Photo; }
        }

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
            runningProcessor = processor;
            processor.ProgressMeter = progressControl.Notifier;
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
            generator.AlignImages = true;
            return generator;
        }

        private void GenerateHdr()
        {
            if (bracketedSet == null || bracketedSet.Length < 2)
                return;
            HdrGenerator generator = CreateHdrGenerator();
            if (generator.ExifMissing() != EExposureInfo.NoChange)
            {
                MessageBox.Show(this, LocalText.TextMsgBatchErrev, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Run(generator, delegate
            {
                hdrImage = generator.OutputPhoto;
                resultImage = null;
                ShowPhoto(hdrImage);
            });
        }
        #endregion

        #region Save
        private void SaveAs()
        {
            PhotoImage photo = resultImage ?? hdrImage;
            if (photo == null)
                return;

            string filter = photo.IsHdr ? QuarevelConstants.FileFilterSaveHdr
                : photo.BitsPerSample == 16 ? QuarevelConstants.FileFilterSave16bit : QuarevelConstants.FileFilterSave8bit;
            SavePanelControl panel = new SavePanelControl(!photo.IsHdr);
            SaveFileDialogCustom dialog = new SaveFileDialogCustom(photo.IsHdr ? "hdr" : "jpg",
                Path.GetFileNameWithoutExtension((photo.FileName ?? "untitled").Replace('\\', '/')), filter.Replace('|', '\0') + "\0", panel);
            dialog.InitialPath = RegistryAccess.LastOpenDirectory;
            dialog.FilterIndex = 1;
            if (dialog.Show(this))
            {
                string fileName = dialog.FileNames[0];
                int filterIndex = dialog.FilterIndex;
                dialog.Dispose();
                try
                {
                    SavePhoto(photo, fileName, filterIndex);
                }
                catch (QuarevelException ex)
                {
                    ShowError(ex, fileName);
                }
            }
        }

        /// <summary>
        /// Saves in the format the file's extension names; for a 16-bit photo the 8-bit TIFF type and JPEG go through From16To8.
        /// </summary>
        public static bool SavePhoto(PhotoImage photo, string fileName, int filterIndex)
        {
            EImageFormatType format;
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".hdr": format = EImageFormatType.HDR; break;
                case ".exr": format = EImageFormatType.EXR; break;
                case ".bmp": format = EImageFormatType.BMP; break;
                case ".tif":
                case ".tiff": format = photo.IsHdr ? EImageFormatType.TIFF32 : EImageFormatType.TIFF; break;
                default: format = EImageFormatType.JPEG; break;
            }
            if (photo.BitsPerSample == 16 && (format != EImageFormatType.TIFF || filterIndex == 2))
                photo.From16To8();
            photo.FileName = fileName;
            return photo.Save(format);
        }
        #endregion
    }
}
