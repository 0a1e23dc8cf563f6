/*
 * A text box for typing a slider value, with Return treated as input and used as the commit key.
 * On validation or loss of focus, the text is parsed as a float, passed through the slider's
 * UnLabelFunction if one is set, and handed to SetValue; the box then hides itself.
 */
using System;
using System.Windows.Forms;

namespace ZaltaNix
{
    public class KTextSliderControl: TextBox 
    {
        private KSlider parentSlider; 

        public KTextSliderControl() 
        {
        }

        public KTextSliderControl( KSlider parent): this()
        {
            // The slider passed here receives the value; the parameterless constructor leaves it
            // unset.
            this.parentSlider = parent;

            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true); 
        }

		
		
        protected override bool IsInputKey(Keys keyData)
        {
            // Return counts as an input key, so OnKeyDown sees it instead of the form treating it
            // as a dialog key.
            return keyData == Keys.Return || base.IsInputKey(keyData);
        }

        protected override bool IsInputChar(char charCode)
        {
            if (charCode == '\n' || charCode == '\r')
            {
                return true;
            }
            else
            {
                return base.IsInputChar(charCode);
            }
        }


        private void SetNewCurrentValueFromTextBox()
        {
            try
            {
                // float.Parse uses the current culture, and any parse failure lands in the catch
                // and leaves the slider unchanged.
                float newValue = float.Parse(this.Text);
                if (this.parentSlider.UnLabelFunction != null)
                {
                    newValue = this.parentSlider.UnLabelFunction(newValue);
                }

                this.parentSlider.SetValue(newValue);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);

            // Commits on every loss of focus, then hides.
            this.SetNewCurrentValueFromTextBox();
            this.Visible = false; 
        }

        protected override void OnValidating(System.ComponentModel.CancelEventArgs e)
        {
            base.OnValidating(e);

            // Validation also commits, so one edit can set the value twice; the second SetValue
            // raises nothing because the value is equal.
            this.SetNewCurrentValueFromTextBox();
        }

        protected override void OnValidated(EventArgs e)
        {
            base.OnValidated(e);

            this.Visible = false; 
        }



        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.KeyCode == Keys.Return)
            {
                // Moving focus to the slider makes this box lose focus, which commits the typed
                // value.
                this.parentSlider.Focus();
                this.Visible = false;
                e.Handled = true; 
            }
        }
    }
}
