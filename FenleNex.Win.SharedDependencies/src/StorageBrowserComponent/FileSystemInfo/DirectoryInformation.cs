/*
 * Describes one folder by adding its access-control list to the FileSystemInformation data. It is
 * built from a FileInfo, from another folder description under a new path, or from a path read
 * directly from disk.
 */
using System.IO;
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public class DirectoryInformation : FileSystemInformation, IDirectoryInformation
    {
        public string Path { get; }

        public DirectorySecurity Security { get; }

        public DirectoryInformation(FileInfo info, DirectorySecurity security) : base(info)
        {
            this.Security = security;

            // FileInfo.Directory is null only for a root such as a drive, so roots lose the
            // System, Hidden and ReadOnly flags and are not reported as hidden.
            if (info.Directory == null)
            {
                Attributes &= ~FileAttributes.System;
                Attributes &= ~FileAttributes.Hidden;
                Attributes &= ~FileAttributes.ReadOnly;
            }
        }

        /// <summary>
        /// Copies timestamps, attributes and security from the given folder, while name and full
        /// path come from path. Exists is not copied, so it stays false.
        /// </summary>
        public DirectoryInformation(IDirectoryInformation directoryInformation, string path) : base(path)
        {
            this.LastAccessTimeUtc = directoryInformation.LastAccessTimeUtc;
            this.CreationTimeUtc = directoryInformation.CreationTimeUtc;
            this.LastWriteTimeUtc = directoryInformation.LastWriteTimeUtc;
            this.Attributes = directoryInformation.Attributes;
            this.Security = directoryInformation.Security;
        }

        public DirectoryInformation(string path) : base(new DirectoryInfo(path))
        {
            try
            {
                DirectorySecurity dirSecurity = new DirectoryInfo(path).GetAccessControl();
                Security = dirSecurity;
            }
            catch
            {
            }
        }
    }
}
