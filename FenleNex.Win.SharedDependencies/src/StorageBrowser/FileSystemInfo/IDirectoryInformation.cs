/*
 * Directory metadata: the shared file-system properties plus the directory's Windows
 * access-control security.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo
{
    using System.Security.Principal;
    using System.Security.AccessControl;

    public interface IDirectoryInformation : IFileSystemInformation
    {
        DirectorySecurity Security { get; }
    }
}
