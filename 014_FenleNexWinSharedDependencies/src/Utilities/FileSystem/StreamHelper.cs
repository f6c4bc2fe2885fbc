namespace FenleNex.Win.SharedDependencies.Utilities.FileSystem
{
    public static class StreamHelper
    {
        /// <summary>
        /// Opens a plain file stream; other readers may share the file while it is open.
        /// </summary>
        public static Stream GetGeneralFileStream(string path, FileMode fileMode, FileAccess fileAccess)
        {
            return new FileStream(path, fileMode, fileAccess, FileShare.Read);
        }
    }
}
