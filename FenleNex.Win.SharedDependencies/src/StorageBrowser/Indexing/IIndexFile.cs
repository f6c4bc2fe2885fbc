/*
 * A file node in the browse index, carrying the file's metadata.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing
{
    using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

    public interface IIndexFile : IIndexItem
    {
        IFileInformation FileInformation { get; }
    }
}
