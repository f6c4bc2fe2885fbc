/*
 * A directory node backed by the local disk. LoadContents lists subfolders and files and wraps
 * each in a local node, passing on the lazy-load flag. With lazyLoad false, the constructor loads
 * contents immediately.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.Local;

public class LocalIndexDirectory : IndexDirectoryBase
{
	
	bool _lazyLoad;
	private IDirectoryInformation _directoryInformation;
	
	public LocalIndexDirectory(string path, IIndexDirectory parent, bool lazyLoad = true) : base (path, parent)
	{
		_lazyLoad = lazyLoad;
		if(!_lazyLoad)
		{
			LoadContents().Wait();
		}
	}

    public override IDirectoryInformation DirectoryInformation { 
		get {
			if(_directoryInformation == null)
			{
				// This is built from the disk on the first read and then cached.
				_directoryInformation = new DirectoryInformation(FullPath);			
			}
			return _directoryInformation;
		}
		set {
			_directoryInformation = value;
		}
	}

    public async override Task LoadContents()
    {
        // Empty lists are set first, so an unreadable folder ends up loaded with no children
        // instead of retrying on every access.
        Files = new List<IIndexFile>();
        Directories = new List<IIndexDirectory>();

        try
        {
            // With lazyLoad false, each child's constructor loads its own contents, so the whole
            // subtree is read recursively.
            var localDirs = Directory.GetDirectories(FullPath).Select(dir => new LocalIndexDirectory(dir, this, _lazyLoad));
            Directories = new List<IIndexDirectory>(localDirs);
            var localFiles = Directory.GetFiles(FullPath).Select(file => new LocalIndexFile(file, this));
            Files = new List<IIndexFile>(localFiles);
        }
        catch
        {
        }
    }
}
