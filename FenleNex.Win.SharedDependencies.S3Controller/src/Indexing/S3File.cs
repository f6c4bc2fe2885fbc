using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

namespace FenleNex.Win.SharedDependencies.S3Controller.Indexing
{
    /// <summary>
    /// An object of a bucket in the storage browser's index.
    /// </summary>
    public class S3File : IndexFileBase
    {
        private readonly IS3Client _client;
        private IFileInformation _fileInformation;

        public S3File(string path, IIndexDirectory parent, IS3Client client) : base(path, parent)
        {
            _client = client;
        }

        /// <summary>
        /// Read from the object's metadata on first access and kept.
        /// </summary>
        public override IFileInformation FileInformation
        {
            get
            {
                if (_fileInformation is null)
                {
                    _fileInformation = _client.GetFileInformation(FullPath);
                }
                return _fileInformation;
            }
            set
            {
                _fileInformation = value;
            }
        }
    }
}
