/*
 * Contract for a folder node in the index. It covers the folder's metadata, its child files and
 * folders, its selection mode, the selection operations that tree view models call on an item's
 * parent directory, and the creation of a new child folder by name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    public interface IIndexDirectory : IIndexItem, INotifyPropertyChanged
    {

        IDirectoryInformation DirectoryInformation { get;}
        IList<IIndexFile> Files { get; }
        IList<IIndexDirectory> Directories { get; }
        ViewMode SelectionMode { get; set; }
        Task<List<IIndexItem>> GetSelectedItems();
        bool ChildSelected { get; }
        void SelectAllChildren();
        void DeselectAllChildren();
        bool CheckAllChildrenSelected();

        SharedDependencies.StorageBrowser.Indexing.IndexNewFolder InsertChild(string name);
    }
}
