/*
 * Holds the name, path, timestamps, attributes and existence flag shared by files and directories.
 * The FileInfo and DirectoryInfo constructors set FullPath and Name first, then copy the other
 * values only for an entry that exists. Any exception after that point leaves Exists false, with
 * only the values read so far. The path-only constructor sets just FullPath and Name and leaves
 * the rest to subclasses.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

/// <summary>
/// Stores common file system statistics.
/// </summary>
public abstract class FileSystemInformation : IFileSystemInformation
{
    /// <inheritdoc cref="IFileSystemInformation.Name"/>
    public string Name { get; set;  }

    /// <inheritdoc cref="IFileSystemInformation.FullPath"/>
    public string FullPath { get; set; }

    /// <inheritdoc cref="IFileSystemInformation.Exists"/>
    public bool Exists { get; set; }

    /// <inheritdoc cref="IFileSystemInformation.LastAccessTimeUtc"/>
    public DateTime LastAccessTimeUtc { get; set; }

    /// <inheritdoc cref="IFileSystemInformation.CreationTimeUtc"/>
    public DateTime CreationTimeUtc { get; set; }

    /// <inheritdoc cref="IFileSystemInformation.LastWriteTimeUtc"/>
    public DateTime LastWriteTimeUtc { get; set; }

    /// <inheritdoc cref="IFileSystemInformation.Attributes"/>
    public FileAttributes Attributes { get; set; }

    /// <inheritdoc cref="IFileSystemInformation.Hidden"/>
    public bool Hidden => (Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;

    protected FileSystemInformation() {}

    public FileSystemInformation(FileInfo info)
    {
        try
        {
            FullPath = info.FullName;
            Name = info.Name;
            // A FileInfo may stand for a folder (Drive.GetDirectoryInformation), which it reads
            // although its own Exists is false.
            if (!info.Exists && !Directory.Exists(info.FullName))
                return;
            LastAccessTimeUtc = info.LastAccessTimeUtc;
            CreationTimeUtc = info.CreationTimeUtc;
            LastWriteTimeUtc = info.LastWriteTimeUtc;
            Attributes = info.Attributes;
            // Exists is set last, so it is true only when every read above succeeded.
            Exists = true;
        }
        catch
        {
            // FullPath and Name, if already assigned before the exception, stay set.
            Exists = false;
        }
    }

    public FileSystemInformation(DirectoryInfo info)
    {
        try
        {
            FullPath = info.FullName;
            Name = info.Name;
            if (!info.Exists)
                return;
            LastAccessTimeUtc = info.LastAccessTimeUtc;
            CreationTimeUtc = info.CreationTimeUtc;
            LastWriteTimeUtc = info.LastWriteTimeUtc;
            Attributes = info.Attributes;
            Exists = true;
        }
        catch
        {
            Exists = false;
        }
    }

    protected FileSystemInformation(string path)
    {
        FullPath = path;
        // For a path ending in a separator, such as "C:\", Path.GetFileName returns an empty
        // string.
        Name = Path.GetFileName(path);
    }
}
