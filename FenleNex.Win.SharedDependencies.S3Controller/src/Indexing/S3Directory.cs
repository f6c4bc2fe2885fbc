using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

namespace FenleNex.Win.SharedDependencies.S3Controller.Indexing
{
    /// <summary>
    /// A folder (key prefix) of a bucket in the storage browser's index. Its contents are listed
    /// through the S3 client on first use.
    /// </summary>
    public class S3Directory : IndexDirectoryBase
    {
        protected readonly IS3Client _client;
        private IDirectoryInformation _directoryInformation;

        public S3Directory(string path, IIndexDirectory parent, IS3Client client) : base(path, parent)
        {
            _client = client;
        }

        /// <summary>
        /// The folder was found by listing its parent, so it exists; a prefix has no times.
        /// </summary>
        public override IDirectoryInformation DirectoryInformation
        {
            get
            {
                if (_directoryInformation == null)
                {
                    _directoryInformation = new S3DirectoryInformation(FullPath) { Exists = true };
                }
                return _directoryInformation;
            }
            set
            {
                _directoryInformation = value;
            }
        }

        /// <summary>
        /// Lists the prefix on a pool thread, so Files and Directories may wait on it from the UI
        /// thread. A failed listing leaves the folder loaded but empty.
        /// </summary>
        public override async Task LoadContents()
        {
            var contents = await Task.Run(() => _client.GetS3DirectoryContentAsync(this)).ConfigureAwait(false);
            Directories = contents.Item1;
            Files = contents.Item2;
        }
    }
}
