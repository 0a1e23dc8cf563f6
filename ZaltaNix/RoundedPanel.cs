/*
 * Paints a panel with a bitmap skin stretched to its full size, and the skin file is chosen by
 * ControlType. Setting ControlType drops the sliced pieces, so OnPaintBackground slices them again
 * for the new type on the next paint. Only the window title type loads a second, disabled set,
 * which is used while the panel is disabled. Other types use the same skin whatever their enabled
 * state.
 */
using System.Windows.Forms;
using System.Drawing;

using GarroLio;

namespace ZaltaNix
{
    public class RoundedPanel : Panel
    {
        private Bitmap[] images;
        private Bitmap[] imagesDisabled;

        private int cWidth;
        private int cHeight;

        private ECustomControlType ctrlType;
        public ECustomControlType ControlType
        {
            get
            {
                return ctrlType;
            }
            set
            {
                ctrlType = value;
                // The skin is sliced again for the new type on the next paint.
                images = null;
                imagesDisabled = null;
            }
        }

        public RoundedPanel()
            :base()
        {
            // base.OnPaintBackground fills the panel with this grey before the skin is drawn on
            // top.
            this.BackColor = Color.FromArgb(190, 190, 190);
            ResizeRedraw = true;
        }

        private void SliceImages()
        {
            string fileName = "GroupBox";
            // GroupBox is the default, and each matching type below replaces it.
            if (ctrlType == ECustomControlType.WorkFlowBox) fileName = "GroupBoxWorkflow";
            if (ctrlType == ECustomControlType.TutorialBox) fileName = "GroupBoxTutorial";
            if (ctrlType == ECustomControlType.TabBox) fileName = "TabBox";
            if (ctrlType == ECustomControlType.WindowTitle)
            {
                fileName = "Windowframe_Titlebar";
                Bitmap img0 = ControlImages.GetImage(fileName);
                // The title bar image holds two states stacked vertically, so each is requested at
                // half height. A 60-pixel image gives two 30-pixel frames, with frame 0 for
                // enabled and frame 1 for disabled.
                Size szSub = new Size(img0.Width, img0.Height / 2);
                images = ControlImages.SliceImage(ControlImages.GetImage(fileName, true, 0, szSub));
                imagesDisabled = ControlImages.SliceImage(ControlImages.GetImage(fileName, true, 1, szSub));
                return;
            }
            Bitmap bmpImage = ControlImages.GetImage(fileName);
            images = ControlImages.SliceImage(bmpImage);
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            base.OnPaintBackground(pevent);
            if (images == null)
            {
                SliceImages();
                cWidth = images[0].Width;
                cHeight = images[0].Height;
            }
            Bitmap[] imgToUse = (imagesDisabled != null && this.Enabled != true) ? imagesDisabled : images;
            // An empty size is skipped, and a null joined bitmap ends the paint with only the grey
            // fill showing.
            if (this.Size != Size.Empty)
            {
                Bitmap bb = ControlImages.BuildJoinedControl(imgToUse, this.Size, false);
                if (bb == null)
                {
                    return;
                }
                pevent.Graphics.DrawImage(bb, 0, 0);
                bb.Dispose();
            }
        }
    }
}
