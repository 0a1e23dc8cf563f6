namespace GarroLio.Exceptions
{
    /// <summary>
    /// Thrown when there is not enough memory to reduce noise
    /// during HDR generation.
    /// </summary>
    public class OutOfMemoryHdrGenerationReduceNoise : ProcessException
    {

        /// <summary>
        /// Same -4 code as the chromatic aberrations case; only the message text tells them apart.
        /// </summary>
        public OutOfMemoryHdrGenerationReduceNoise()
            : base((int)EReturnCode.OutOfMemory)
        {
        }

        public override string Message
        {
            get
            {
                return "Not enough memory to reduce noise, please try generating the HDR image again with the \"Reduce Noise\" option turned off.\r\n Once the HDR image has been generated, please go to the \"Utilities\" menu and choose the  \"Reduce Noise\" option.";
            }
        }
    }
}
