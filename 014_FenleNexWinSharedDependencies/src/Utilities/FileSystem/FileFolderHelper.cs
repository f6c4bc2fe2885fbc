using System.Text.RegularExpressions;

namespace FenleNex.Win.SharedDependencies.Utilities.FileSystem
{
    public static class FileFolderHelper
    {
        /// <summary>
        /// Creates the folder and any missing parents. Returns true when the folder exists
        /// afterwards.
        /// </summary>
        public static bool CreateFolderIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return Directory.Exists(path);
        }

        /// <summary>
        /// True when one of the ';'-separated patterns matches the path, the storage name or the
        /// volume name, ignoring case. '*' stands for any run of characters and '?' for one
        /// character; empty patterns are skipped.
        /// </summary>
        public static bool MatchesSearchPattern(this string path, string name, string volumeName, string searchPatterns)
        {
            if (string.IsNullOrEmpty(searchPatterns))
            {
                return false;
            }

            foreach (var pattern in searchPatterns.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
                if ((path != null && regex.IsMatch(path)) || (name != null && regex.IsMatch(name)) || (volumeName != null && regex.IsMatch(volumeName)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
