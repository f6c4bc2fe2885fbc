/*
 * Folder description that also exposes the folder's access-control list.
 */
using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    public interface IDirectoryInformation : IFileSystemInformation
    {
        DirectorySecurity Security { get; }
    }
}
