/*
 * Lets the user pick two different images from one array, using two stacked ImageListBox lists
 * that each hide the image chosen in the other. The choice is held as two indices into the array.
 * A list click, FirstSelected, SecondSelected or an index property each rebuild both lists through
 * SetInnerLists. Only list clicks raise SelectionChanged. The lists exist only when the control is
 * built with an image array, and that array needs at least two images.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using System.Windows.Forms.Design;
using System.Windows.Forms.ComponentModel;
using System.Windows.Forms.Design.Behavior;

using AldeFen;
using GarroLio;

namespace ZaltaNix.Blending
{
	/// <summary>
	/// Summary description for TwoImagesControl.
	/// </summary>
    public class TwoImagesControl : System.Windows.Forms.UserControl
    {
        private System.Windows.Forms.Panel panelOuter;
        private ImageListBox ctrlFirst;
        private ImageListBox ctrlSecond;
        private System.ComponentModel.Container components = null;

        #region events
        private EventHandler selectionChanged;
        public event EventHandler SelectionChanged 
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
       
                selectionChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                selectionChanged -= value;
            }

        }

        /// <summary>
        /// Raised only from the two list handlers, after the index has been updated, so subscribers
        /// see the new pair.
        /// </summary>
        private void FireSelectionChanged()
        {
            if (selectionChanged != null)
            {
                selectionChanged(this, new EventArgs());
            }
        }
        #endregion
        private PhotoImage[] images;
        /// <summary>
        /// Both indices point into the full images array, not into the shortened arrays the lists
        /// hold.
        /// </summary>
        private int firstSelected, secondSelected;
        /// <summary>
        /// Copies the array minus one position, so [A,B,C] with index 1 gives [A,C]; an index
        /// outside the array removes nothing.
        /// </summary>
        private PhotoImage[] GetImagesLessOne(int indexToRemove)
        {
            ArrayList ret = new ArrayList();
            int i = 0;
            foreach (PhotoImage img in images)
            {
                if (i != indexToRemove)
                {
                    ret.Add(img);
                }
                i++;
            }
            return (PhotoImage[])ret.ToArray(typeof(PhotoImage));
        }
        /// <summary>
        /// Each list receives every image except the other side's choice and then shows its own
        /// choice. Both indices must lie within the array, because images[...] is read directly.
        /// </summary>
        private void SetInnerLists()
        {
            ctrlFirst.Images = GetImagesLessOne(secondSelected);
            ctrlSecond.Images = GetImagesLessOne(firstSelected);
            ctrlFirst.SelectedImage = images[firstSelected];
            ctrlSecond.SelectedImage = images[secondSelected];
        }
        public PhotoImage[] Images
        {
            get
            {
                return images;
            }
            // Resets the choice to the first two images and hands both lists the full array,
            // without the exclusion that SetInnerLists applies. The lists must already exist,
            // which only the array constructor ensures.
            set
            {
                images = value;
                firstSelected = 0;
                secondSelected = 1;
                ctrlFirst.Images = value;
                ctrlFirst.SelectedImageIndex = 0;
                ctrlSecond.Images = value;
                ctrlSecond.SelectedImageIndex = 1;
            }
        }

        public PhotoImage FirstSelected
        {
            get
            {
                return images[firstSelected];
            }
            // Searches with == and keeps the first match. An image that is not in the array leaves
            // the choice and the lists unchanged, and no SelectionChanged is raised.
            set
            {
                // find it
                for (int i = 0; i < images.Length; i++)
                {
                    if (images[i] == value)
                    {
                        firstSelected = i;
                        SetInnerLists();
                        return;
                    }
                }
            }
        }
        public PhotoImage SecondSelected
        {
             get
             {
                 return images[secondSelected];
             }
            set
            {
                // find it
                for (int i = 0; i < images.Length; i++)
                {
                    if (images[i] == value)
                    {
                        secondSelected = i;
                        SetInnerLists();
                        return;
                    }
                }
            }
        }

		public int GetIndexImage1()
		{
			return firstSelected;
		}
		public int GetIndexImage2()
		{
			return secondSelected;
		}
        public int IndexImage1
        {
            get
            {
                return firstSelected;
            }
            // The setter checks neither the range nor that the index differs from IndexImage2. An
            // out-of-range value is stored before SetInnerLists throws on images[firstSelected].
            set
            {
                firstSelected = value;
                SetInnerLists();
            }
        }
        public int IndexImage2
        {
            get
            {
                return secondSelected;
            }
            set
            {
                secondSelected = value;
                SetInnerLists();
            }
        }
        /// <summary>
        /// False for a null array or for two or fewer images; three images gives true.
        /// </summary>
        public bool HasMoreThanTwoImages
        {
            get
            {
                return images != null && images.Length > 2;
            }
        }
        /// <summary>
        /// Builds only the outer panel and not the two lists, so Images and the selection members
        /// need the other constructor.
        /// </summary>
        public TwoImagesControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// firstSelected keeps its default of 0. The second list sits directly below the first, at
        /// the first list's height of 96. The handlers are attached only after SetInnerLists, so
        /// the initial selection is not handled as a user change.
        /// </summary>
        public TwoImagesControl(PhotoImage[] images)
            : this()
        {
            this.images = images;
            secondSelected = 1;
            ctrlFirst = new ImageListBox();
            ctrlFirst.Location = new Point(0, 0);
            ctrlFirst.Size = new Size(200, 96);
            ctrlFirst.Text = LocalText.BlendingImage1;

            ctrlSecond = new ImageListBox();
            ctrlSecond.Location = new Point(0, ctrlFirst.Height);
            ctrlSecond.Size = new Size(200, 96);
            ctrlSecond.Text = LocalText.BlendingImage2;

            panelOuter.Controls.Add(ctrlFirst);
            panelOuter.Controls.Add(ctrlSecond);
            SetInnerLists();


            ctrlFirst.SelectionChanged += new EventHandler(FirstSelectionChanged);
            ctrlSecond.SelectionChanged += new EventHandler(SecondSelectionChanged);
 
        }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            if (disposing)
            {
                if (components != null) components.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TwoImagesControl));
            this.panelOuter = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // panelOuter
            // 
            this.panelOuter.BackColor = System.Drawing.Color.FromArgb(207, 207, 207);
            resources.ApplyResources(this.panelOuter, "panelOuter");
            this.panelOuter.Name = "panelOuter";
            // 
            // TwoImagesControl
            // 
            this.BackColor = System.Drawing.Color.FromArgb(130, 130, 130);
            this.Controls.Add(this.panelOuter);
            this.Name = "TwoImagesControl";
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);

        }
		#endregion

        #region events handling

        /// <summary>
        /// Writes the picked image back into the index, which rebuilds both lists, then notifies
        /// subscribers. With [A,B,C] and the choices A and B, picking C here sets index 2. The
        /// first list becomes [A,C], the second becomes [A,B], and SelectionChanged follows.
        /// </summary>
        private void FirstSelectionChanged(object sender, EventArgs e)
        {
            FirstSelected = ctrlFirst.SelectedImage;
            FireSelectionChanged();
        }
        private void SecondSelectionChanged(object sender, EventArgs e)
        {
            SecondSelected = ctrlSecond.SelectedImage;
            FireSelectionChanged();
        }
        #endregion
    }
}
