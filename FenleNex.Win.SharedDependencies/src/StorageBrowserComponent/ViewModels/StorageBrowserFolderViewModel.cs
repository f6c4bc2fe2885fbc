/*
 * Tree view-models for a storage browser: folder and file nodes wrap index directory and file
 * objects, and a root view-model wraps the index root in a one-element collection for binding.
 * Each node copies its index object's SelectionState into the tri-state IsSelectedCollection when
 * it is built and again whenever that object raises PropertyChanged. Running the row-click command
 * toggles that value. Folder nodes build their children on a background task, with folders sorted
 * by name ahead of files sorted by name, and in MultiSourceSelection mode they hide hidden and
 * system entries. The root view-model listens to the top node's property changes to refresh the
 * selected directory, the selected item and the selected count from the index root.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Utils;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.ViewModels
{
    /// <summary>
    /// Leaf node for one index file; the base constructor is told it has no children (false) and is
    /// given the file as its item.
    /// </summary>
    public class StorageBrowserFileViewModel : TreeViewItemViewModel
    {
        private readonly IIndexFile _file;
        private BitmapImage _fileImage;
        private ViewMode _viewMode;

        public string FileName
        {
            get
            {
                return _file.Name;
            }
        }

        public string FullPath
        {
            get
            {
                return _file.FullPath;
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                // Assigning the current value again does nothing, so no change notification or
                // metadata refresh fires.
                if (value != _isSelected)
                {
                    // Selection is accepted only in the three selection modes; in any other mode,
                    // such as Storage, setting IsSelected leaves the node unselected and raises
                    // nothing.
                    if (_viewMode == ViewMode.SingleSelection ||
                            _viewMode == ViewMode.MultiSelection ||
                            _viewMode == ViewMode.MultiSourceSelection)
                    {
                        _isSelected = value;
                        OnPropertyChanged("IsSelected");

                        if (_isSelected)
                        {
                            // Selecting a file makes bindings re-read the four metadata
                            // properties, which read straight from the file's FileInformation on
                            // every get.
                            UpdateMetaData();
                        }
                    }
                }
            }
        }

        public Visibility CheckboxVisibility
        {
            get
            {
                return FileCheckboxVisibility;
            }
        }

        /// <summary>
        /// Only raises change notifications; the shown values are computed by the property getters
        /// below.
        /// </summary>
        private async Task UpdateMetaData()
        {
            OnPropertyChanged("Size");
            OnPropertyChanged("CreationDate");
            OnPropertyChanged("ModificationDate");
            OnPropertyChanged("Attributes");
        }

        public string Size
        {
            get
            {
                return _file.FileInformation.Size.ToString() ?? "no size";
            }
        }

        public string CreationDate
        {
            get
            {
                // The value is the UTC time, formatted by ToString with the current culture's date
                // and time pattern, not converted to local time.
                return _file.FileInformation.CreationTimeUtc.ToString() ?? "no creation date";
            }
        }

        public string ModificationDate
        {
            get
            {
                return _file.FileInformation.LastWriteTimeUtc.ToString() ?? "no modification date";
            }
        }

        public string Attributes
        {
            get
            {
                return _file.FileInformation.Attributes.ToString() ?? "no attributes";
            }
        }

        public BitmapImage Image
        {
            get
            {
                // A null image falls back to IconLoader's default file icon.
                if (_fileImage == null)
                {
                    return IconLoader.GetDefaultFile();
                }
                else
                {
                    return _fileImage;
                }
            }

            set
            {
                _fileImage = value;
            }
        }

        public StorageBrowserFileViewModel(IIndexFile file, TreeViewItemViewModel parentFolder, ViewMode viewMode) : base(parentFolder, false, viewMode, file)
        {
            _file = file;
            _viewMode = viewMode;
            // Any PropertyChanged from the index file, whatever the property name, makes the node
            // re-read the file's SelectionState.
            _file.PropertyChanged += _file_PropertyChanged;
            ItemRowClick = new RelayCommand(SelectFile);
            SetSelectionState();
        }

        private void _file_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetSelectionState();
        }

        private void SetSelectionState()
        {
            // Files have two states here: TRUE maps to checked, while FALSE and any other state
            // map to unchecked.
            switch (_file.SelectionState)
            {
                case SelectionState.FALSE:
                    IsSelectedCollection = false;
                    break;
                case SelectionState.TRUE:
                    IsSelectedCollection = true;
                    break;
                default:
                    IsSelectedCollection = false;
                    break;
            }
        }

        private void SelectFile()
        {
            // Toggle: FALSE becomes checked and TRUE unchecked; any other state is left unchanged.
            switch (_file.SelectionState)
            {
                case SelectionState.FALSE:
                    IsSelectedCollection = true;
                    break;
                case SelectionState.TRUE:
                    IsSelectedCollection = false;
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Folder node for one index directory; the base constructor is told it can have children
    /// (true).
    /// </summary>
    public class StorageBrowserFolderViewModel : TreeViewItemViewModel
    {
        private IIndexDirectory _directory;
        private BitmapImage _folderImage;
        private ViewMode _viewMode;
        /// <summary>
        /// The loading indicator starts collapsed and is shown only while LoadChildren runs.
        /// </summary>
        private Visibility _loadingVisibility = Visibility.Collapsed;

        public IIndexDirectory GetDirectory()
        {
            return _directory;
        }

        public string FolderName
        {
            get
            {
                return _directory.Name;
            }
        }

        public virtual string FullPath
        {
            get
            {
                return _directory.FullPath;
            }
        }

        public Visibility CheckboxVisibility
        {
            get
            {
                return FolderCheckboxVisibility;
            }
        }

        public Visibility LoadingVisibility
        {
            get
            {
                return _loadingVisibility;
            }

            set
            {
                _loadingVisibility = value;
                OnPropertyChanged("LoadingVisibility");
            }
        }

        /// <summary>
        /// Shows the loading indicator, then builds the children on a thread-pool task that is not
        /// awaited, so the method returns before Children is replaced. Subfolders come first,
        /// ordered by FolderName, then files ordered by FileName; for example, folders b and a plus
        /// file c give a, b, c. The task collapses the indicator once Children is assigned.
        /// </summary>
        protected override async void LoadChildren()
        {
            LoadingVisibility = Visibility.Visible;
            if (_directory != null)
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // These queries are deferred, so the child view-models are created only when
                    // the ObservableCollection constructor enumerates the concatenation, still on
                    // the background thread.
                    IEnumerable<TreeViewItemViewModel> folders = filterDirectories(_directory.Directories).Select((dir) => new StorageBrowserFolderViewModel(dir, this, _viewMode)).OrderBy((dir) => dir.FolderName);
                    IEnumerable<TreeViewItemViewModel> files = filterFiles(_directory.Files).Select((file) => new StorageBrowserFileViewModel(file, this, _viewMode)).OrderBy((dir) => dir.FileName);

                    Children = new ObservableCollection<TreeViewItemViewModel>(
                            folders.Concat(files));
                    LoadingVisibility = Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// In MultiSourceSelection mode, directories with the Hidden or System attribute are
        /// dropped; in every other mode the input is returned unchanged.
        /// </summary>
        private IEnumerable<IIndexDirectory> filterDirectories(IEnumerable<IIndexDirectory> dirs)
        {
            if (_viewMode == ViewMode.MultiSourceSelection)
            {
                return dirs.Where((dir) => !dir.DirectoryInformation.Attributes.HasFlag(System.IO.FileAttributes.Hidden)
                                && !dir.DirectoryInformation.Attributes.HasFlag(System.IO.FileAttributes.System));
            }

            return dirs;
        }

        /// <summary>
        /// Same rule as filterDirectories, applied to files through FileInformation.Attributes.
        /// </summary>
        private IEnumerable<IIndexFile> filterFiles(IEnumerable<IIndexFile> files)
        {
            if (_viewMode == ViewMode.MultiSourceSelection)
            {
                return files.Where((file) => !file.FileInformation.Attributes.HasFlag(System.IO.FileAttributes.Hidden)
                                && !file.FileInformation.Attributes.HasFlag(System.IO.FileAttributes.System));
            }

            return files;
        }

        /// <summary>
        /// Expands this node, creates a child named "New Folder" in the index through InsertChild
        /// and places its node at index 0, ahead of the sorted entries. The new node marks itself
        /// selected in its own constructor.
        /// </summary>
        public void createTempFolder()
        {
            IsExpanded = true;
            var newFolder = _directory.InsertChild("New Folder");
            Children.Insert(0, new StorageBrowserNewFolderViewModel(this, _viewMode, newFolder));
        }

        /// <summary>
        /// Depth-first search: returns this node if it is selected, otherwise the first selected
        /// folder found in child order, or null. Only folder and new-folder children are visited,
        /// so file nodes are skipped, and only children already built are searched.
        /// </summary>
        public StorageBrowserFolderViewModel GetSelectedDirectory()
        {
            if (IsSelected)
            {
                return this;
            }

            foreach (TreeViewItemViewModel child in Children.Where((child) => child is StorageBrowserFolderViewModel || child is StorageBrowserNewFolderViewModel))
            {
                // The cast works for both kinds because StorageBrowserNewFolderViewModel derives
                // from this class.
                if (((StorageBrowserFolderViewModel)child).GetSelectedDirectory() != null)
                {
                    return ((StorageBrowserFolderViewModel)child).GetSelectedDirectory();
                }
            }
            return null;
        }

        public BitmapImage Image
        {
            get
            {
                if (_folderImage == null)
                {
                    return IconLoader.GetDefaultFolder();
                }
                return _folderImage;
            }
            set
            {
                _folderImage = value;
            }
        }

        /// <summary>
        /// The view mode is passed to the index directory as SelectionMode before the selection
        /// state is read. After that, the checkbox is synced and the initial expansion is decided.
        /// </summary>
        public StorageBrowserFolderViewModel(IIndexDirectory directory, TreeViewItemViewModel parentRoot, ViewMode viewMode) : base(parentRoot, true, viewMode, directory)
        {
            _directory = directory;
            _directory.SelectionMode = viewMode;
            _viewMode = viewMode;
            _directory.PropertyChanged += _directory_PropertyChanged;

            ItemRowClick = new RelayCommand(SelectFolder);
            setSelectionState();
            setInitialExpanded();
        }

        private void _directory_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            setSelectionState();
        }

        private void setSelectionState()
        {
            // Folders have three states: INTERMEDIATE maps to null, the indeterminate checkbox
            // state, and unknown states fall back to unchecked.
            switch (_directory.SelectionState)
            {
                case SelectionState.TRUE:
                    IsSelectedCollection = true;
                    break;
                case SelectionState.FALSE:
                    IsSelectedCollection = false;
                    break;
                case SelectionState.INTERMEDIATE:
                    IsSelectedCollection = null;
                    break;
                default:
                    IsSelectedCollection = false;
                    break;
            }
        }

        private void SelectFolder()
        {
            // Clicking a partly selected folder clears it instead of selecting everything; FALSE
            // becomes checked and TRUE unchecked.
            switch (_directory.SelectionState)
            {
                case SelectionState.FALSE:
                    IsSelectedCollection = true;
                    break;
                case SelectionState.TRUE:
                    IsSelectedCollection = false;
                    break;
                case SelectionState.INTERMEDIATE:
                    IsSelectedCollection = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Expands folders that lead to a selection. In SingleSelection, MultiSourceSelection and
        /// Storage modes this happens when the directory reports ChildSelected; in MultiSelection
        /// it happens when the folder is partly selected. Other modes leave the node collapsed.
        /// </summary>
        private void setInitialExpanded()
        {
            switch (_viewMode)
            {
                case ViewMode.SingleSelection:
                case ViewMode.MultiSourceSelection:
                case ViewMode.Storage:
                    if (_directory.ChildSelected)
                    {
                        IsExpanded = true;
                    }
                    break;
                case ViewMode.MultiSelection:
                    if (_directory.SelectionState == SelectionState.INTERMEDIATE)
                    {
                        IsExpanded = true;
                    }
                    break;
                default:
                    break;
            }
        }

    }

    /// <summary>
    /// Node for a folder just created by createTempFolder; it exposes a writable FolderName for
    /// naming it in place and starts out checked and selected.
    /// </summary>
    public class StorageBrowserNewFolderViewModel : StorageBrowserFolderViewModel
    {
        private BitmapImage diskImage;
        private IIndexDirectory _newFolder;

        /// <summary>
        /// Hides the base's read-only FolderName; code typed as the base class still reads the base
        /// property, which reads the same directory because the base was given newFolder.
        /// </summary>
        public new string FolderName
        {
            get
            {
                return _newFolder.Name;
            }
            set
            {
                _newFolder.Name = value;
                // Renaming rebuilds FullPath from the parent's path and the new name, e.g. parent
                // C:\Data and name Docs give C:\Data\Docs; the parent node is then told its child
                // selection changed.
                _newFolder.FullPath = System.IO.Path.Combine(_newFolder.Parent.FullPath, value);
                OnPropertyChanged("FolderName");
                Parent.ChildSelectionChanged();
            }
        }

        public new Visibility CheckboxVisibility
        {
            get
            {
                return FolderCheckboxVisibility;
            }
        }

        public new BitmapImage Image
        {
            get
            {
                if (diskImage == null)
                {
                    return IconLoader.GetDefaultFolder();
                }
                return diskImage;
            }
            set
            {
                diskImage = value;
            }
        }

        public StorageBrowserNewFolderViewModel(TreeViewItemViewModel parentRoot, ViewMode viewMode, IIndexDirectory newFolder) : base(newFolder, parentRoot, viewMode)
        {
            _newFolder = newFolder;
            // Runs after the base constructor, which read the selection state before it was set to
            // TRUE here.
            _newFolder.SelectionState = SelectionState.TRUE;
            IsSelected = true;
        }
    }

    /// <summary>
    /// Root of the browser: holds the tree's top folder node and exposes the current selection for
    /// binding.
    /// </summary>
    public class StorageBrowserViewModel : TreeViewItemViewModel
    {
        private StorageBrowserFolderViewModel _indexRootVM;
        private IIndexRoot _indexRoot;
        /// <summary>
        /// Both places that build this collection give it one element, the root folder node, which
        /// the rest of the class reads as index 0.
        /// </summary>
        private Collection<StorageBrowserFolderViewModel> _treeviewRoot;
        private StorageBrowserFolderViewModel _selectedDirectory;
        private IIndexItem _selectedItem;
        private int _selectedDirectoriesCount;
        private ViewMode _viewMode;

        public Collection<StorageBrowserFolderViewModel> TreeviewRoot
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
            }

            set
            {
                _selectedDirectory = value;
                OnPropertyChanged("SelectedDirectory");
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
        /// The root folder node has no parent. The PropertyChanged subscription comes before
        /// SetSelectedDirectory, and the root is expanded last.
        /// </summary>
        public StorageBrowserViewModel(IIndexRoot indexRoot, ViewMode viewMode) : base(null, true, viewMode, indexRoot)
        {
            _viewMode = viewMode;
            _indexRoot = indexRoot;
            _indexRootVM = new StorageBrowserFolderViewModel(indexRoot, null, viewMode);
            TreeviewRoot = new Collection<StorageBrowserFolderViewModel>(new StorageBrowserFolderViewModel[] { _indexRootVM });
            _treeviewRoot[0].PropertyChanged += StorageBrowserViewModel_PropertyChanged;
            SetSelectedDirectory();
            _treeviewRoot[0].IsExpanded = true;
        }

        /// <summary>
        /// Selection changes reported by the root node refresh SelectedDirectory and SelectedItem;
        /// checkbox changes recount the selected items by blocking on the task that the index
        /// root's GetSelectedItems returns.
        /// </summary>
        private void StorageBrowserViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ChildSelected" || e.PropertyName == "IsSelected")
            {
                SetSelectedDirectory();
            }
            if (e.PropertyName == "IsSelectedCollection")
            {
                SelectedDirectoriesCount = _indexRoot.GetSelectedItems().Result.Count;
            }
        }

        private void SetSelectedDirectory()
        {
            // SelectedItem is the first item the index root returns, or null when the list is
            // empty.
            StorageBrowserFolderViewModel selectedDirectory = _treeviewRoot[0].GetSelectedDirectory();
            SelectedDirectory = selectedDirectory;
            SelectedItem = _indexRoot.GetSelectedItems().Result.FirstOrDefault();
        }

        /// <summary>
        /// Sets a new index root
        /// </summary>
        /// <param name="indexRoot">new rootFolder</param>
        public void setIndexRoot(IIndexRoot indexRoot)
        {
            // Repeats the constructor's setup for a new root; assigning TreeviewRoot raises a
            // change notification so the bound tree shows the new root node.
            _indexRoot = indexRoot;
            _indexRootVM = new StorageBrowserFolderViewModel(indexRoot, null, _viewMode);
            TreeviewRoot = new Collection<StorageBrowserFolderViewModel>(new StorageBrowserFolderViewModel[] { _indexRootVM });
            _treeviewRoot[0].PropertyChanged += StorageBrowserViewModel_PropertyChanged;
            SetSelectedDirectory();
            _treeviewRoot[0].IsExpanded = true;
        }

        /// <summary>
        /// Handles Up/Down key presses on the root folder
        /// </summary>
        /// <param name="e">The key event args</param>
        public void HandleKeyPress(KeyEventArgs e)
        {
            // Acts only while the root itself is the selected directory: Up selects its last child
            // and Down its first. Nothing happens when the root has no children.
            if (SelectedDirectory == _treeviewRoot[0])
            {
                // Wrap around selection
                if (e.Key == Key.Up && _treeviewRoot[0].Children.Any())
                {
                    _treeviewRoot[0].Children.Last().IsSelected = true;
                }
                else if (e.Key == Key.Down && _treeviewRoot[0].Children.Any())
                {
                    _treeviewRoot[0].Children.First().IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Returns the current IndexRoot
        /// </summary>
        /// <returns>IndexRoot</returns>
        public IIndexDirectory GetIndexRoot()
        {
            // Reads the directory from the tree's top node, which after setIndexRoot is the new
            // root.
            return _treeviewRoot[0].GetDirectory();
        }
    }
}
