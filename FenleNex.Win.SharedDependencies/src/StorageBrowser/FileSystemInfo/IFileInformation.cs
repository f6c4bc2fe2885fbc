/*
 * File metadata: the shared file-system properties plus access-control security, extension and
 * size.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo
{
    using System.Security.AccessControl;

    public interface IFileInformation : IFileSystemInformation
    {
        FileSecurity Security { get; }
        string Extension { get; }
        long Size { get; }
    }
}
