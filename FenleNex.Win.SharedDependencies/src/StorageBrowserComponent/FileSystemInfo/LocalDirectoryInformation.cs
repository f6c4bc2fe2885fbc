/*
 * Describes a local folder in the same way as DirectoryInformation, as shared metadata plus its
 * access list. It is built from a FileInfo, copied from another folder description under a new
 * path, or read from disk by path.
 */
using System.IO;
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public class LocalDirectoryInformation : FileSystemInformation, IDirectoryInformation
    {
        public string Path { get; }

        public DirectorySecurity Security { get; }

        public LocalDirectoryInformation(FileInfo info, DirectorySecurity security) : base(info)
        {
            this.Security = security;

            // A null Directory means the FileInfo is a root, whose System, Hidden and ReadOnly
            // flags are cleared.
            if (info.Directory == null)
            {
                Attributes &= ~FileAttributes.System;
                Attributes &= ~FileAttributes.Hidden;
                Attributes &= ~FileAttributes.ReadOnly;
            }
        }

        public LocalDirectoryInformation(IDirectoryInformation directoryInformation, string path) : base(path)
        {
            this.LastAccessTimeUtc = directoryInformation.LastAccessTimeUtc;
            this.CreationTimeUtc = directoryInformation.CreationTimeUtc;
            this.LastWriteTimeUtc = directoryInformation.LastWriteTimeUtc;
            this.Attributes = directoryInformation.Attributes;
            this.Security = directoryInformation.Security;
        }

        public LocalDirectoryInformation(string path) : base(new DirectoryInfo(path))
        {
            // A folder whose access list cannot be read still gets its metadata, and only Security
            // stays null.
            try
            {
                Security = new DirectoryInfo(path).GetAccessControl();
            }
            catch
            {
            }
        }
    }
}
