namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class FilenameFormatting
    {
        /// <summary>
        /// Returns the full path for fileName in folder, with characters that are invalid in a file
        /// name removed. When that file already exists, " (n)" is added before the extension with
        /// the first n that is free, e.g. "log.txt" becomes "log (1).txt".
        /// </summary>
        public static string EnsureValidFileName(string folder, string fileName)
        {
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalidChar.ToString(), string.Empty);
            }

            var path = Path.Combine(folder, fileName);
            var name = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            for (int i = 1; File.Exists(path) || Directory.Exists(path); i++)
            {
                path = Path.Combine(folder, $"{name} ({i}){extension}");
            }
            return path;
        }
    }
}
