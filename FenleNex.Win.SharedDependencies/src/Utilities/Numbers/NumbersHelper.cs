namespace FenleNex.Win.SharedDependencies.Utilities.Numbers
{
    public static class NumbersHelper
    {
        /// <summary>
        /// True when the text is one or more decimal digits only (no sign, separator or space), as typed into a
        /// counter field.
        /// </summary>
        public static bool IsNumeric(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit);
        }
    }
}
