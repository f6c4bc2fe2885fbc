/*
 * A parentless root whose Name is the path without trailing backslashes, so "C:\" becomes "C:".
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.Local;

public class LocalIndexRoot : LocalIndexDirectory, IIndexRoot
{
    public LocalIndexRoot(string path, bool lazyLoad = true) : base(path, null, lazyLoad)
    { Name = path.TrimEnd('\\'); }
}
