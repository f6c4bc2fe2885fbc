/*
 * File description that adds the access list, the extension and the size to the common fields.
 */
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public interface IFileInformation : IFileSystemInformation
    {
        FileSecurity Security { get; }
        string Extension { get; }

        long Size { get; }
    }
}
