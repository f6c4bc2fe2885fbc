using System.Text.RegularExpressions;

namespace FenleNex.Win.SharedDependencies.S3Controller
{
    public static class StringExtensions
    {
        /// <summary>
        /// Turns a file search pattern into a regular expression matching the end of a path:
        /// "*" stands for any characters and "?" for one, e.g. "*.mov" gives ".*\.mov$".
        /// </summary>
        public static string ToRegex(this string searchPattern)
        {
            return Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }
    }
}
