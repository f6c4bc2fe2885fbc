/*
 * Contract for a file node in the index, giving access to its file metadata and raising change
 * notifications.
 */
using System.ComponentModel;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    public interface IIndexFile : IIndexItem, INotifyPropertyChanged
    {
        IFileInformation FileInformation { get; }
    }
}
