namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class NumberFormatting
    {
        /// <summary>
        /// Pads with a leading zero up to two digits, e.g. 7 gives "07" and 12 gives "12".
        /// </summary>
        public static string EnsureTwoDigits(this int value)
        {
            return value.ToString("D2");
        }
    }
}
