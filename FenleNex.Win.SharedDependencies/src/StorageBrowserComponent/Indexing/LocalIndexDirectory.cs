/*
 * Index folder backed by the local disk. Its metadata is read on demand from its full path, and
 * LoadContents lists its subfolders as new index folders that have it as their parent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    public class LocalIndexDirectory : IndexDirectoryBase
    {
        private IDirectoryInformation _directoryInformation;
        /// <summary>
        /// Built from FullPath on first read and then cached. The setter can replace it, and
        /// setting null makes the next read build it again.
        /// </summary>
        public override IDirectoryInformation DirectoryInformation
        {
            get
            {
                if (_directoryInformation == null)
                {
                    _directoryInformation = new DirectoryInformation(FullPath);
                }
                return _directoryInformation;
            }
            set
            {
                _directoryInformation = value;
            }
        }

        public LocalIndexDirectory(string path, IIndexDirectory parent)
            : base(path, parent)
        {
        }


        public override async Task LoadContents()
        {
            this.Files = new List<IIndexFile>();
            this.Directories = new List<IIndexDirectory>();


            // Listing errors, such as a denied or vanished folder, are swallowed, which leaves
            // Directories as the empty list set above.
            try
            {
                IEnumerable<LocalIndexDirectory> dirs = Directory.GetDirectories(this.FullPath)
                    .Select(dir => new LocalIndexDirectory(dir, this));

                  this.Directories = new List<IIndexDirectory>(dirs);
            }
            catch
            {
            }
        }

    }
}
