/*
 * A local file node whose FileInformation is read from disk on first access and then cached. An
 * assigned value replaces the cached one.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.Local;

public class LocalIndexFile : IndexFileBase
{
    private IFileInformation _fileInformation;
    public override IFileInformation FileInformation
    {
        get
        {
            if(_fileInformation is null)
            {
                _fileInformation = new FileInformation(FullPath);
            }
            return _fileInformation;
        }
        set
        {
            _fileInformation = value;
        }
    }

    public LocalIndexFile(string fileName, IIndexDirectory parent) : base(fileName, parent)
    {}
}
