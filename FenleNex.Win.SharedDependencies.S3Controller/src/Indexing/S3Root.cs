using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

namespace FenleNex.Win.SharedDependencies.S3Controller.Indexing
{
    /// <summary>
    /// The top of a bucket in the storage browser: the bucket's root, or the optional path inside it.
    /// It is shown under the bucket's name.
    /// </summary>
    public class S3Root : S3Directory, IIndexRoot
    {
        public S3Root(IS3Client client, string optionalPath) : base(optionalPath.ParseToWindowsPath(isDirectory: true), null, client)
        {
            Name = client.Bucket;
        }
    }
}
