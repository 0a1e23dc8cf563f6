using System.Drawing;
using System.IO;
using System.Windows.Forms;

using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Batch;
using GarroLio;
using Quarevel.Utils;
using ZaltaNix;
using ZaltaNix.Win32.Dialogs;

namespace Quarevel
{
    /// <summary>
    /// The main window's other tools: mirror-ball unwrap, watermark removal, help, and the thumbnails of the open set.
    /// </summary>
    public partial class MainForm
    {
        private KComboBox cbxInterpolation;
        private ScaleAwarePanel thumbnailStrip;

        partial void AddToolButtons()
        {
            AddButton("Unwrap mirror ball", delegate { UnwrapMirrorBall(); });
            cbxInterpolation = new KComboBox();
            cbxInterpolation.Name = "cbxInterpolation";
            cbxInterpolation.Width = 90;
            cbxInterpolation.Items.AddRange(new object[] { EInterpolationMethod.Bicubic, EInterpolationMethod.Bilinear });
            cbxInterpolation.SelectedIndex = 0;
            buttonBar.Controls.Add(cbxInterpolation);
            AddButton("Remove watermark", delegate { RemoveWatermark(OpenPhotoDialog.OpenFiles(OpenPhotoDialog.EFileDialogType.OpenMenu)); });
            AddButton("Help", delegate
            {
                // Where no program opens the page (no xdg-open on Linux), the reason shows instead.
                try
                {
                    MiscUtils.ShowHelp(EHelpLink.Topics);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    ShowError(ex, MiscUtils.GetHelpPath(EHelpLink.Topics));
                }
            });
        }

        /// <summary>
        /// Unwraps the HDR image of a mirror ball; the twice-as-wide panorama replaces it.
        /// </summary>
        public void UnwrapMirrorBall()
        {
            if (hdrImage == null)
                return;
            MirrorBallUnwrapper unwrapper = new MirrorBallUnwrapper((EInterpolationMethod)cbxInterpolation.SelectedItem);
            unwrapper.InputPhoto = hdrImage;
            Run(unwrapper, delegate
            {
                resultImage = null;
                previewHdr = null;
                ShowPhoto(hdrImage);
            });
        }

        public PhotoImage HdrImage
        {
            get { return hdrImage; }
        }

        /// <summary>
        /// Removes the watermark of the chosen files through the batch converter; its messages are shown when it ends.
        /// </summary>
        private void RemoveWatermark(string[] files)
        {
            if (files == null || files.Length == 0)
                return;
            Converter converter = new Converter();
            converter.ConversionType = EConvertType.ET_WATERMARK;
            converter.InputImages = files;
            converter.OutputPath = Path.GetDirectoryName(files[0]);
            string log = "";
            converter.BatchProgressing += delegate (string text, ELoggingType type) { if (type == ELoggingType.ELOGT_NORMAL) log += text + "\n"; };
            converter.BatchFinished += delegate { BeginInvoke((MethodInvoker)delegate { MessageBox.Show(this, log, Text); }); };
            converter.StartBatch();
        }

        /// <summary>
        /// One thumbnail a photo of the open set, in a strip under the image; clicking one shows its photo. No set, no strip.
        /// </summary>
        partial void ShowThumbnails()
        {
            if (thumbnailStrip != null)
                thumbnailStrip.Visible = bracketedSet != null;
            if (bracketedSet == null)
                return;
            if (thumbnailStrip == null)
            {
                thumbnailStrip = new ScaleAwarePanel();
                thumbnailStrip.Name = "thumbnailStrip";
                thumbnailStrip.Dock = DockStyle.Bottom;
                thumbnailStrip.Height = 100;
                thumbnailStrip.AutoScroll = true;
                Controls.Add(thumbnailStrip);
                thumbnailStrip.BringToFront();
                imageView.BringToFront();
            }
            thumbnailStrip.Controls.Clear();
            int x = 0;
            foreach (PhotoImage photo in bracketedSet)
            {
                ImageBrowserElement element = new ImageBrowserElement(photo, new Size(120, 90));
                element.LoadThumbnail();
                FramedPictureBox thumbnail = new FramedPictureBox();
                thumbnail.Image = element.ThumbnailBitmap;
                thumbnail.SizeMode = PictureBoxSizeMode.CenterImage;
                thumbnail.Bounds = new Rectangle(x, 0, 126, 96);
                string file = photo.FileName;
                thumbnail.Click += delegate { ShowPhoto(new PhotoImage(file)); };
                thumbnailStrip.Controls.Add(thumbnail);
                x += thumbnail.Width;
            }
        }
    }
}
