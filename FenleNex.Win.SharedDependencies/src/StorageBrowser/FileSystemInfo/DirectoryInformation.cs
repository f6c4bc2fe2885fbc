/*
 * Builds directory statistics in one of three ways: from a FileInfo plus given security, by
 * copying another IDirectoryInformation under a new path, or by reading a path directly. The
 * path-only constructor leaves Security null if reading the access control list throws.
 */
using System.IO;
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

/// <summary>
/// Stores file system statistics for a directory.
/// </summary>
public class DirectoryInformation : FileSystemInformation, IDirectoryInformation
{
    public DirectorySecurity? Security { get; set; }

    public DirectoryInformation() : base() {}

    public DirectoryInformation(FileInfo info, DirectorySecurity security) : base(info)
    {
        Security = security;

        // A null Directory means the path has no parent, as with a drive root. The base
        // constructor has already filled Attributes, and clearing these flags keeps a root from
        // counting as Hidden or being dropped by the hidden/system filters.
        if(info.Directory == null)
        {
            // drive root directory
            Attributes &= ~FileAttributes.System;
            Attributes &= ~FileAttributes.Hidden;
            Attributes &= ~FileAttributes.ReadOnly;
        }
    }

    /// <summary>
    /// Timestamps, attributes and security are copied, but Exists is not, so it stays false. Name
    /// and FullPath come from the new path.
    /// </summary>
    public DirectoryInformation(IDirectoryInformation directoryInformation, string path)
        : base(path)
    {
        LastAccessTimeUtc = directoryInformation.LastAccessTimeUtc;
        CreationTimeUtc = directoryInformation.CreationTimeUtc;
        LastWriteTimeUtc = directoryInformation.LastWriteTimeUtc;
        Attributes = directoryInformation.Attributes;
        Security = directoryInformation.Security;
    }

    public DirectoryInformation(string path) : base(new DirectoryInfo(path))
    {
        try
        {
            var security = new DirectoryInfo(path).GetAccessControl();
            Security = security;
        }
        catch {}
    }
}
