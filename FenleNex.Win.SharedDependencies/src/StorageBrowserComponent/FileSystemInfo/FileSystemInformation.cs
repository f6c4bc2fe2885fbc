/*
 * Base for the file and folder descriptions. It captures name, full path, UTC timestamps,
 * attributes and existence from a FileInfo or DirectoryInfo, or only name and path from a plain
 * string when the metadata comes from elsewhere.
 */
using System;
using System.IO;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public abstract class FileSystemInformation : IFileSystemInformation
    {
        public string Name { get; }

        public string FullPath { get; }

        public bool Exists { get; set; }


        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime CreationTimeUtc { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public FileAttributes Attributes { get; set; }

        /// <summary>
        /// Tests the Hidden bit in Attributes; for example, Hidden|Directory gives true and
        /// Directory alone gives false.
        /// </summary>
        public bool Hidden => (Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;

        public FileSystemInformation(FileInfo info)
        {
            // An exception stops filling at that point. Fields set before it keep their values and
            // the rest stay at their defaults, so a failing entry still yields an object.
            try
            {
                FullPath = info.FullName;
                Name = info.Name;
                LastAccessTimeUtc = info.LastAccessTimeUtc;
                CreationTimeUtc = info.CreationTimeUtc;
                LastWriteTimeUtc = info.LastWriteTimeUtc;
                Attributes = info.Attributes;
                // A FileInfo may stand for a folder, which its own Exists does not count.
                Exists = info.Exists || Directory.Exists(info.FullName);
            }
            catch
            {
            }
        }

        public FileSystemInformation(DirectoryInfo info)
        {
            try
            {
                FullPath = info.FullName;
                Name = info.Name;
                LastAccessTimeUtc = info.LastAccessTimeUtc;
                CreationTimeUtc = info.CreationTimeUtc;
                LastWriteTimeUtc = info.LastWriteTimeUtc;
                Attributes = info.Attributes;
                Exists = info.Exists;
            }
            catch
            {
            }
        }

        protected FileSystemInformation(string path)
        {
            FullPath = path;
            // GetFileName returns the text after the last separator, so a path ending in a
            // separator gives an empty Name.
            Name = System.IO.Path.GetFileName(path);
        }
    }
}
