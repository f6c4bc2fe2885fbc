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
    }
}
