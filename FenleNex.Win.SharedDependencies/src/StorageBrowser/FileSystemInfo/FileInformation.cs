/*
 * Adds a file's extension, size and access-control data to the common statistics. The FileInfo
 * constructor swallows errors, so a missing or unreadable file leaves Size at 0 and Security null
 * rather than throwing.
 */
using System.IO;
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

/// <summary>
/// Stores file system statistics for a file.
/// </summary>
public class FileInformation : FileSystemInformation, IFileInformation
{
    /// <inheritdoc cref="IFileSystemInformation.Extension"/>
    public string Extension { get; set; }

	/// <inheritdoc cref="IFileSystemInformation.Size"/>
	public long Size { get; set; }

    public FileSecurity Security { get; set; }

	public FileInformation(FileInfo info, FileSecurity security = null) : base(info)
    {
        try
        {
            // Extension is assigned before Length, which throws for a missing file, so the
            // extension survives that failure.
            Extension = info.Extension;
            Size = info.Length;
        }
        catch {}

       try
        {
            // Only the Access section is read, and only when no security object was passed in.
            Security = security ?? info.GetAccessControl(AccessControlSections.Access);
        }
        catch {}
    }

    public FileInformation() : base()
    {
    }

    public FileInformation(string fileName) : this(new FileInfo(fileName))
    {

    }

    public FileInformation(string fileName, long size, FileAttributes attributes) : base(fileName)
    {
        Extension = Path.GetExtension(fileName);
        Size = size;
        // A size of -1 or below marks a missing file, while 0 is an existing empty file.
        Exists = size > -1;
        Attributes = attributes;
    }
}
