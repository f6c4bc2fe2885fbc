using System.IO;
using System.Security.AccessControl;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo
{
    /// <summary>
    /// A folder in a bucket: a key prefix. It has no times and no access control; Exists is set by
    /// whoever listed the prefix.
    /// </summary>
    public class S3DirectoryInformation : FileSystemInformation, IDirectoryInformation
    {
        public DirectorySecurity Security => null;

        public S3DirectoryInformation(string path) : base(path)
        {
            Attributes = FileAttributes.Directory;
        }
    }
}
