/*
 * Read-only metadata shared by file and directory descriptions: timestamps, attributes, path,
 * name, and hidden and existence flags.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo
{
    using System;
    using System.IO;

    public interface IFileSystemInformation
    {
        /// <summary>
        /// All three timestamps are in UTC, so callers convert them before showing local times.
        /// </summary>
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
