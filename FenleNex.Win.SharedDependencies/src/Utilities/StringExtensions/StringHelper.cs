namespace FenleNex.Win.SharedDependencies.Utilities.StringExtensions
{
    public static class StringHelper
    {
        public static string SafeStringCopy(string value)
        {
            return value.SafeStringCopy();
        }
    }
}
