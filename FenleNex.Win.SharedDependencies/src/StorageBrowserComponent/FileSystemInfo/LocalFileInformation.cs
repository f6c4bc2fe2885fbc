/*
 * Describes a local file with an extension, a size, its own existence flag and an access list on
 * top of the shared metadata. It is built from a FileInfo with a given FileSecurity or read from
 * disk by name.
 */
using System.IO;
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public class LocalFileInformation : FileSystemInformation, IFileInformation
    {
        public string Extension { get; }

        public long Size { get; }

        public bool Exists { get; }

        public FileSecurity Security
        {
            get;
        }

        public LocalFileInformation(FileInfo info, FileSecurity security) : base(info)
        {
            Extension = info.Extension;
            // Length throws for a missing file or a folder path, which is how Exists becomes false
            // here; Size then stays 0.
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

        public LocalFileInformation(string fileName) : base(new FileInfo(fileName))
        {
            FileInfo fileInfo = new FileInfo(fileName);
            Extension = fileInfo.Extension;
            try
            {
                Size = fileInfo.Length;
                Exists = true;
            }
            catch
            {
                Exists = false;
            }
            try
            {
                // Only the Access section of the access list is read, and a failure leaves
                // Security null.
                Security = fileInfo.GetAccessControl(AccessControlSections.Access);
            }
            catch
            {
            }
        }
    }
}
