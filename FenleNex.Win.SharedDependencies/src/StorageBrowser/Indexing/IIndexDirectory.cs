/*
 * A directory node in the browse index. It exposes its directory metadata, child files and
 * subdirectories, and a settable selection mode. It also offers bulk selection and deselection of
 * children, an asynchronous query for the selected items, and insertion and removal of new
 * folders.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing
{
    using System.Collections.Generic;
    using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
    using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
    using System.Threading.Tasks;

    public interface IIndexDirectory : IIndexItem
    {
        IDirectoryInformation DirectoryInformation { get; }
        IList<IIndexFile> Files { get; }
        IList<IIndexDirectory> Directories { get; }
        ViewMode SelectionMode { get; set; }

        bool ChildSelected { get; }
        bool ContentLoaded { get; }

        Task<List<IIndexItem>> GetSelectedItems();
        IIndexDirectory InsertNewFolder(string name);
        void SelectAllChildren();
        void DeselectAllChildren();
        bool CheckAllChildrenSelected();
        void RemoveNewFolders();
    }
}
