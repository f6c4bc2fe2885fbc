/*
 * Read-only view of the metadata shared by files and folders: UTC timestamps, attributes, path,
 * name, a hidden flag and whether the entry exists.
 */
using System;
using System.IO;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public interface IFileSystemInformation
    {
        DateTime LastAccessTimeUtc { get; }

        DateTime CreationTimeUtc { get; }

        DateTime LastWriteTimeUtc { get; }

        FileAttributes Attributes { get; }

        string FullPath { get; }

        string Name { get; }

        bool Hidden { get; }
        bool Exists { get; }
    }
}
