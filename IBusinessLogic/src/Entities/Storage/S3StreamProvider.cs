using System;
using System.IO;
using System.Threading;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.Storage
{
    /// <summary>
    /// The streams a transfer writes to and reads from a bucket: a path on the bucket (its name,
    /// then the folders and file) is the object's key without the bucket's name. Uploads go in
    /// parts of partSize bytes, concurrency parts at a time.
    /// </summary>
    public class S3StreamProvider : IStreamProvider
    {
        private readonly string _bucketName;
        private readonly int _concurrency;
        private readonly int _partSize;
        private readonly Lazy<IS3Client> _client;

        public S3StreamProvider(string url, string bucketName, string accessKey, string secretKey, bool usePathStyle, string region, int concurrency, int partSize)
        {
            _bucketName = bucketName;
            _concurrency = concurrency;
            _partSize = partSize;
            _client = new Lazy<IS3Client>(() => S3ClientProvider.GetS3Client(url, bucketName, accessKey, secretKey, usePathStyle, region));
        }

        public Stream GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken = default)
        {
            return _client.Value.GetOutputStream(ToKey(fileName), fileInformation, cancellationToken, _concurrency, _partSize);
        }

        public Stream GetStream(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            return fileAccess == FileAccess.Read
                ? _client.Value.GetInputStream(ToKey(fileName))
                : _client.Value.GetOutputStream(ToKey(fileName), null, default, _concurrency, _partSize);
        }

        private string ToKey(string fileName)
        {
            var path = fileName.StartsWith(_bucketName, StringComparison.InvariantCultureIgnoreCase) ? fileName.Substring(_bucketName.Length) : fileName;
            return path.Replace(Path.DirectorySeparatorChar, '\\').ParseToS3Path();
        }
    }
}
