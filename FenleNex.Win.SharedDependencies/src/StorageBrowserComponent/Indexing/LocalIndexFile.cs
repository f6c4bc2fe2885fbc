/*
 * Index file backed by the local disk, whose FileInformation is read from its full path on first
 * access and cached for later reads.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    public class LocalIndexFile : IndexFileBase
    {
        private IFileInformation _fileInformation;

        public override IFileInformation FileInformation
        {
            get
            {
                if (_fileInformation == null)
                {
                    _fileInformation = new FileInformation(FullPath);
                }

                return _fileInformation;
            }
        }

        public LocalIndexFile(string fileName, IIndexDirectory parent)
            : base(fileName, parent)
        {
        }
    }
}
