/*
 * Top-level state for a storage browser, wrapping the index root in a one-element collection that
 * a tree view binds to. It listens only to the root node's PropertyChanged and, on selection
 * changes, recomputes the highlighted directory or file, the first selected index item and the
 * selection count. The count comes from the index root, not from the tree. setIndexRoot swaps in a
 * new root, and HandleKeyPress moves the highlight from the root node into its children.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.ViewModels
{
    public class StorageBrowserViewModel : INotifyPropertyChanged
    {
        private StorageBrowserFolderViewModel _indexRootVM;
        private IIndexRoot _indexRoot;
        private Collection<StorageBrowserFolderViewModel> _treeviewRoot;
        private StorageBrowserFolderViewModel _selectedDirectory;
        private StorageBrowserFileViewModel _selectedFile;
        private IIndexItem _selectedItem;
        private int _selectedDirectoriesCount;
        private ViewMode _viewMode;
        private ViewOptions _viewOptions;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is attached before the root is expanded, so changes raised during expansion
        /// already update the selection properties.
        /// </summary>
        public StorageBrowserViewModel(IIndexRoot indexRoot, ViewMode viewMode, ViewOptions viewOptions)
        {
            _viewMode = viewMode;
            _viewOptions = viewOptions;
            this._indexRoot = indexRoot;
            this._indexRootVM = new StorageBrowserFolderViewModel(indexRoot, null, _viewMode, _viewOptions);
            this.TreeviewRoot = new System.Collections.ObjectModel.Collection<StorageBrowserFolderViewModel>(new StorageBrowserFolderViewModel[]{
            _indexRootVM});
            _treeviewRoot[0].PropertyChanged += StorageBrowserViewModel_PropertyChanged;
            SetSelectedItem();
            _treeviewRoot[0].IsExpanded = true;
        }
        /// <summary>
        /// The count is read by blocking on GetSelectedItems through Result, so this runs
        /// synchronously on the thread that raised the event.
        /// </summary>
        private void StorageBrowserViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ChildSelected" || e.PropertyName == "IsSelected")
            {
                SetSelectedItem();
            }
            if (e.PropertyName == "IsSelectedCollection")
            {
                SelectedDirectoriesCount = _indexRoot.GetSelectedItems().Result.Count;
            }
        }
        /// <summary>
        /// SelectedDirectory and SelectedFile are only assigned when the found node has that type.
        /// When nothing is highlighted, both keep their previous values. A placeholder counts as a
        /// directory. SelectedItem and the count come from the index's selection list instead, so
        /// they follow checkboxes, not the highlight.
        /// </summary>
        private void SetSelectedItem()
        {
            TreeViewItemViewModel selectedItem = _treeviewRoot[0].GetSelectedItem();
            if (selectedItem is StorageBrowserFolderViewModel)
            {
                SelectedDirectory = selectedItem as StorageBrowserFolderViewModel;
            }
            else if (selectedItem is StorageBrowserFileViewModel)
            {
                SelectedFile = selectedItem as StorageBrowserFileViewModel;
            }
            var selectedItems = _indexRoot.GetSelectedItems().Result;
            SelectedItem = selectedItems.FirstOrDefault();
            SelectedDirectoriesCount = selectedItems.Count;
        }
        public System.Collections.ObjectModel.Collection<StorageBrowserFolderViewModel> TreeviewRoot
        {
            get
            {
                return _treeviewRoot;
            }
            set
            {
                _treeviewRoot = value;
                OnPropertyChanged("TreeviewRoot");
            }
        }
        public StorageBrowserFolderViewModel SelectedDirectory
        {
            get
            {
                return _selectedDirectory;
            }set
            {
                _selectedDirectory = value;
                OnPropertyChanged("SelectedDirectory");
            }
        }
        public StorageBrowserFileViewModel SelectedFile
        {
            get
            {
                return _selectedFile;
            }
            set
            {
                _selectedFile = value;
                OnPropertyChanged("SelectedFile");
            }
        }
        public IIndexItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }
        public int SelectedDirectoriesCount
        {
            get
            {
                return _selectedDirectoriesCount;
            }
            set
            {
                _selectedDirectoriesCount = value;
                OnPropertyChanged("SelectedDirectoriesCount");
            }
        }
        /// <summary>
        /// Repeats the constructor's steps for a new root, replacing TreeviewRoot.
        /// </summary>
        public void setIndexRoot(IIndexRoot indexRoot)
        {
            this._indexRoot = indexRoot;
            this._indexRootVM = new StorageBrowserFolderViewModel(indexRoot, null, _viewMode, _viewOptions);
            this.TreeviewRoot = new System.Collections.ObjectModel.Collection<StorageBrowserFolderViewModel>(new StorageBrowserFolderViewModel[]{
            _indexRootVM});
            _treeviewRoot[0].PropertyChanged += StorageBrowserViewModel_PropertyChanged;
            SetSelectedItem();
            _treeviewRoot[0].IsExpanded = true;
        }
        /// <summary>
        /// Acts only while the root itself is highlighted: Up highlights the root's last child and
        /// Down its first. Nothing happens if the root has no children or another key is pressed.
        /// </summary>
        public void HandleKeyPress(KeyEventArgs e)
        {
            if (SelectedDirectory == _treeviewRoot[0])
            {
                if (e.Key == Key.Up)
                {
                    TreeViewItemViewModel last = _treeviewRoot[0].Children.LastOrDefault();
                    if (last != null)
                    {
                        last.IsSelected = true;
                    }
                }
                else if (e.Key == Key.Down)
                {
                    TreeViewItemViewModel first = _treeviewRoot[0].Children.FirstOrDefault();
                    if (first != null)
                    {
                        first.IsSelected = true;
                    }
                }
            }
        }
        /// <summary>
        /// Read from the current root node, so it follows the latest setIndexRoot.
        /// </summary>
        public IIndexDirectory GetIndexRoot()
        {
            return _treeviewRoot[0].GetDirectory();
        }
        /// <summary>
        /// CallerMemberName supplies the name when the caller omits it, but the setters here pass
        /// explicit names.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }//Close Class
}
