using System.IO;

namespace FenleNex.Win.SharedDependencies.Utilities.FileSystem
{
    /// <summary>
    /// Opens the file streams the copy and verification use, with the IO options asked for.
    /// </summary>
    public static class StreamHelper
    {
        /// <summary>
        /// Opens a file for reading. A write-protected source is opened without asking for write
        /// sharing.
        /// </summary>
        public static FileStream GetInputStream(string fileName, bool writeProtected, bool sequential, bool asyncIO, bool readCache, int bufferSize)
        {
            var options = FileOptions.None;
            if (sequential)
            {
                options |= FileOptions.SequentialScan;
            }
            if (asyncIO)
            {
                options |= FileOptions.Asynchronous;
            }

            return new FileStream(fileName, FileMode.Open, FileAccess.Read, writeProtected ? FileShare.Read : FileShare.ReadWrite, bufferSize, options);
        }

        /// <summary>
        /// Opens a file for writing. Without the cache, writes go through to the disk.
        /// </summary>
        public static FileStream GetOutputStream(string fileName, bool append, bool forceCacheUse, bool cacheUseAppendMode, int bufferSize, bool randomAccess, bool isPowerdrive)
        {
            var options = randomAccess ? FileOptions.RandomAccess : FileOptions.SequentialScan;
            if (!forceCacheUse)
            {
                options |= FileOptions.WriteThrough;
            }

            var fileMode = append || cacheUseAppendMode ? FileMode.Append : FileMode.Create;
            return new FileStream(fileName, fileMode, FileAccess.Write, FileShare.Read, bufferSize, options);
        }

        public static FileStream GetGeneralFileStream(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            return new FileStream(fileName, fileMode, fileAccess, FileShare.ReadWrite);
        }
    }
}
