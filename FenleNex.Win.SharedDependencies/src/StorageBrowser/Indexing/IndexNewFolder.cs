/*
 * A directory that exists only in the tree: loading gives it empty file and folder lists without
 * touching the disk.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

public class IndexNewFolder : IndexDirectoryBase
{
	public IndexNewFolder(string path, IIndexDirectory parent) : base(path, parent)
    {}

    public async override Task LoadContents()
    {
        Files = new List<IIndexFile>();
        Directories = new List<IIndexDirectory>();
    }
}
