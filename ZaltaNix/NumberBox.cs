/*
 * A text box that accepts only integers within MinValue..MaxValue, and only non-negative ones
 * unless AllowNegative is set. Every text change is parsed: a valid number becomes the remembered
 * value and NumberChanged is raised, while anything else, empty text included, is replaced with
 * the last valid value. Value reads the text back as an int and gives 0 when it does not parse.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Misc = GarroLio;

namespace ZaltaNix
{
    /// <summary>
    /// Summary description for NumberBox.
    /// </summary>
    public class NumberBox : System.Windows.Forms.TextBox
    {
        private int min = Int32.MinValue;
        private int max = Int32.MaxValue;


        /// <summary>
        /// Last accepted value, written back when the text becomes invalid; it starts at 0.
        /// </summary>
        private int prevVal = 0;

        #region Properties
        /// <summary>
        /// When false, negative numbers are rejected even if MinValue allows them, e.g. -3 with
        /// MinValue -5.
        /// </summary>
        private bool allowNegative = false;
        public bool AllowNegative
        {
            get
            {
                return allowNegative;
            }
            set
            {
                allowNegative = value;
            }
        }

        public int MinValue
        {
            get
            {
                return min;
            }
            set
            {
                min = value;
            }
        }

        public int MaxValue
        {
            get
            {
                return max;
            }
            set
            {
                max = value;
            }
        }

        public int Value
        {
            get
            {
                try
                {
                    // Text that is not an integer, or lies outside the int range, reads as 0.
                    return Int32.Parse(this.Text);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
                return 0;
            }
            set
            {
                // Setting the text runs OnTextChanged, so the same checks apply.
                this.Text = value.ToString();
            }
        }
        #endregion Properties

        #region Events

        public NumberBox()
        {

        }

        public NumberBox( int val )
        {
            this.Text = val.ToString();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);

            try
            {
                int val = Int32.Parse(this.Text);
                // Both the sign rule and the bounds must hold; e.g. with bounds 0..100, typing 150
                // puts the previous value back.
                if ( (AllowNegative || val >= 0) && val >= MinValue && val <= MaxValue)
                {
                    prevVal = val;
                    FireNumberChangedEvent( );
                    return;
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            // If we've got here, there's a wrong number
            this.Text = prevVal.ToString();
        }

        private event EventHandler numberChanged;
        public event EventHandler NumberChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)] 
            add
            {
                numberChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)] 
            remove
            {
                numberChanged -= value;
            }
        }

        private void FireNumberChangedEvent()
        {
            if (numberChanged != null)
            {
                // Listeners get plain EventArgs and read the new number from Value.
                numberChanged(this, new EventArgs(  ));
            }
        }


        #endregion ProtectedEvents
    }
}
