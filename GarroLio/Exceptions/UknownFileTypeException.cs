namespace GarroLio.Exceptions
{
    /// <summary>
    /// Thrown when the type of a file is not recognized.
    /// </summary>
    public class UknownFileTypeException : QuarevelException
    {
        /// <summary>
        /// The message is passed through without formatting.
        /// </summary>
        public UknownFileTypeException(string message)
            : base(message)
        {

        }
    }
}
