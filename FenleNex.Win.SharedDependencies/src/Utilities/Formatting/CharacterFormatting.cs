namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class CharacterFormatting
    {
        /// <summary>
        /// Characters a folder name may not hold, leaving out the wildcards * and ? and the backslash
        /// that separates sub folders in a pattern.
        /// </summary>
        public static readonly string[] ForbiddenFolderCharactersExceptWildCard = { "/", ":", "\"", "<", ">", "|" };

        /// <summary>
        /// Removes the characters a folder name may not hold but keeps the wildcards, e.g.
        /// "A*_*|B:" gives "A*_*B"; with trim the result is also trimmed.
        /// </summary>
        public static string RemoveForbiddenFolderCharactersExceptWildCard(this string value, bool trim = false)
        {
            if (value == null)
                return null;

            foreach (var forbidden in ForbiddenFolderCharactersExceptWildCard)
                value = value.Replace(forbidden, string.Empty);

            return trim ? value.Trim() : value;
        }

        /// <summary>
        /// Characters a file name may not hold.
        /// </summary>
        public static readonly string[] ForbiddenFileCharacters = { "\\", "/", ":", "*", "?", "\"", "<", ">", "|" };

        /// <summary>
        /// Removes the characters a file name may not hold; with trim the result is also trimmed.
        /// </summary>
        public static string RemoveForbiddenFileCharacters(this string value, bool trim = false)
        {
            if (value == null)
                return null;

            foreach (var forbidden in ForbiddenFileCharacters)
                value = value.Replace(forbidden, string.Empty);

            return trim ? value.Trim() : value;
        }

        /// <summary>
        /// As <see cref="RemoveForbiddenFileCharacters"/>, but keeps the wildcards * and ?.
        /// </summary>
        public static string RemoveForbiddenFileCharactersExceptWildCard(this string value, bool trim = false)
        {
            if (value == null)
                return null;

            foreach (var forbidden in ForbiddenFileCharacters.Where(forbidden => forbidden != "*" && forbidden != "?"))
                value = value.Replace(forbidden, string.Empty);

            return trim ? value.Trim() : value;
        }

        /// <summary>
        /// Turns every run of path separators into one, e.g. "a//b" gives "a/b".
        /// </summary>
        public static string RemoveDoublePathSeparators(string path)
        {
            if (path == null)
                return null;

            foreach (var separator in new[] { System.IO.Path.DirectorySeparatorChar.ToString(), System.IO.Path.AltDirectorySeparatorChar.ToString(), "\\" })
                while (path.Contains(separator + separator))
                    path = path.Replace(separator + separator, separator);

            return path;
        }

        /// <summary>
        /// Characters a folder name may not hold, the wildcards included; the backslash that separates sub folders
        /// in a pattern stays allowed.
        /// </summary>
        public static readonly string[] ForbiddenFolderCharacters = { "/", ":", "*", "?", "\"", "<", ">", "|" };

        /// <summary>
        /// Removes the characters a folder name may not hold, e.g. "Day*1|A" gives "Day1A"; with trim the result
        /// is also trimmed.
        /// </summary>
        public static string RemoveForbiddenFolderCharacters(this string value, bool trim = false)
        {
            if (value == null)
                return null;

            foreach (var forbidden in ForbiddenFolderCharacters)
                value = value.Replace(forbidden, string.Empty);

            return trim ? value.Trim() : value;
        }
    }
}
