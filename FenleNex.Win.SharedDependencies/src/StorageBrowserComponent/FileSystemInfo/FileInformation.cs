/*
 * Describes one file by adding extension, size, an existence flag and its access list to the
 * shared FileSystemInformation data. It is built from a FileInfo with a given FileSecurity, from a
 * file name read from disk, or from a name, size and attributes supplied by the caller.
 */
using System.IO;
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public class FileInformation : FileSystemInformation, IFileInformation
    {
        public string Extension { get; }

        public long Size { get; }

        /// <summary>
        /// Declared again here, so this type reports existence by whether reading Length succeeded.
        /// It is false for a missing file or a folder path, where Length throws.
        /// </summary>
        public bool Exists { get; }

        public FileSecurity Security
        {
            get;
        }

        public FileInformation(FileInfo info, FileSecurity security) : base(info)
        {
            Extension = info.Extension;
            try
            {
                Size = info.Length;
                Exists = true;
            }
            catch
            {
                Exists = false;
            }
            Security = security;
        }

        public FileInformation(string fileName) : base(new FileInfo(fileName))
        {
            FileInfo info = new FileInfo(fileName);
            Extension = info.Extension;
            try
            {
                Size = info.Length;
                Exists = true;
            }
            catch
            {
                Exists = false;
            }
            try
            {
                Security = info.GetAccessControl(AccessControlSections.Access);
            }
            catch
            {
            }
        }
        public FileInformation(string fileName, long size, FileAttributes attributes) : base(fileName)
        {
            Extension = Path.GetExtension(fileName);
            Size = size;
            // A size of -1 marks a missing entry, while 0 still counts as an existing empty file.
            Exists = size > -1;
            Attributes = attributes;
        }
    }
}
