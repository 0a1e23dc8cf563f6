namespace Quarevel.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Extension form of MiscUtils.StringIsSet.
        /// </summary>
        public static bool StringIsSet(this string s)
        {
            return MiscUtils.StringIsSet(s);
        }
    }
}
