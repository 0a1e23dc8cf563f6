namespace GarroLio.Exceptions
{
    /// <summary>
    /// Thrown when there is not enough memory to reduce chromatic aberrations
    /// during HDR generation.
    /// </summary>
    public class OutOfMemoryHdrGenerationReduceCA : ProcessException
    {

        /// <summary>
        /// The code -4 is passed to the base class, but this message override replaces the base
        /// wording.
        /// </summary>
        public OutOfMemoryHdrGenerationReduceCA()
            : base((int)EReturnCode.OutOfMemory)
        {
        }

        public override string Message
        {
            get
            {
                return "Not enough memory to reduce chromatic aberrations, please try generating the HDR image again with the Reduce Chromatic Aberrations option turned off.\r\n Once the HDR image has been generated, please go to the \"Utilities\" menu and choose the  \"Reduce Chromatic Aberrations\" option.";
            }
        }

    }
}
