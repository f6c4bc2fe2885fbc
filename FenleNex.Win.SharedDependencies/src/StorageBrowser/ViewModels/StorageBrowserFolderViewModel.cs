/*
 * Presents one indexed directory as a lazily loaded tree node with a tri-state checkbox. The
 * checkbox is kept in step with the directory's SelectionState whenever the directory raises
 * PropertyChanged. Children are built off the UI thread: subfolders first, with new-folder
 * placeholders at the top, then files, each filtered by the view mode and options and sorted by
 * name. Placeholder folders raise RemoveNewFolder, which this node answers by removing every
 * placeholder in its subtree from both the index and the tree. GetSelectedItem searches the
 * subtree depth-first for the highlighted node.
 */
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using System.Threading.Tasks;


namespace FenleNex.Win.SharedDependencies.StorageBrowser.ViewModels
{
    public class StorageBrowserFolderViewModel : TreeViewItemViewModel
    {
        private IIndexDirectory _directory;
        private BitmapImage _folderImage;
        private ViewMode _viewMode;
        private ViewOptions _viewOptions;
        private Visibility _loadingVisibility = Visibility.Collapsed;
        /// <summary>
        /// The directory's SelectionMode is overwritten with this node's view mode, and every
        /// property change on the directory re-derives the checkbox state, not only changes to
        /// SelectionState.
        /// </summary>
        public StorageBrowserFolderViewModel(IIndexDirectory directory, TreeViewItemViewModel parentRoot, ViewMode viewMode, ViewOptions viewOptions) : base(parentRoot, true, viewMode, directory)
        {
            this._directory = directory;
            this._directory.SelectionMode = viewMode;
            this._viewMode = viewMode;
            this._viewOptions = viewOptions;
            this._directory.PropertyChanged += _directory_PropertyChanged;
            // A row click toggles the checkbox through SelectFolder rather than only highlighting
            // the row.
            ItemRowClick = new RelayCommand(this.SelectFolder);
            setSelectionState();
            // Runs after the selection sync and reads only the directory's state, so a partly
            // selected or ancestor-of-selection node starts expanded.
            setInitialExpanded();
        }
        public IIndexDirectory GetDirectory()
        {
            return this._directory;
        }
        public string FolderName
        {
            get
            {
                return this._directory.Name;
            }
        }
        public virtual string FullPath
        {
            get
            {
                return this._directory.FullPath;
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
        /// Returns as soon as the background task is queued, so callers cannot await the children.
        /// LoadingVisibility stays Visible until the task finishes building Children.
        /// </summary>
        protected override async void LoadChildren()
        {
            LoadingVisibility = Visibility.Visible;
            if (_directory != null)
            {
                _ = Task.Run(async () =>
                {
                    // Captured before Directories and Files are read, so it records whether
                    // content was loaded before this call. It gates the selection propagation
                    // below.
                    bool before = _directory.ContentLoaded;
                    IEnumerable<TreeViewItemViewModel> folders;
                    IEnumerable<StorageBrowserFileViewModel> sortedFiles;
                    if (_viewOptions.HasFlag(ViewOptions.DescendingItems))
                    {
                        // OrderByDescending on a bool puts placeholders (true) before real folders
                        // (false). For example, folders a, b and a placeholder become placeholder,
                        // b, a here, and placeholder, a, b in the ascending branch.
                        folders = filterDirectories(_directory.Directories).Select<IIndexDirectory, StorageBrowserFolderViewModel>(dir => dir is IndexNewFolder ? new StorageBrowserNewFolderViewModel(dir, this, _viewMode, this._viewOptions) : new StorageBrowserFolderViewModel(dir, this, _viewMode, this._viewOptions)).OrderByDescending<StorageBrowserFolderViewModel, bool>(dir => dir is StorageBrowserNewFolderViewModel).ThenByDescending<StorageBrowserFolderViewModel, string>(dir => dir.FolderName);
                        sortedFiles = filterFiles(_directory.Files).Select<IIndexFile, StorageBrowserFileViewModel>(file => new StorageBrowserFileViewModel(file, this, _viewMode)).OrderByDescending<StorageBrowserFileViewModel, string>(dir => dir.FileName);
                    }
                    else
                    {
                        folders = filterDirectories(_directory.Directories).Select<IIndexDirectory, StorageBrowserFolderViewModel>(dir => dir is IndexNewFolder ? new StorageBrowserNewFolderViewModel(dir, this, _viewMode, this._viewOptions) : new StorageBrowserFolderViewModel(dir, this, _viewMode, this._viewOptions)).OrderByDescending<StorageBrowserFolderViewModel, bool>(dir => dir is StorageBrowserNewFolderViewModel).ThenBy<StorageBrowserFolderViewModel, string>(dir => dir.FolderName);
                        sortedFiles = filterFiles(_directory.Files).Select<IIndexFile, StorageBrowserFileViewModel>(file => new StorageBrowserFileViewModel(file, this, _viewMode)).OrderBy(dir => dir.FileName);
                    }
                    // The folder and file queries are deferred, so the view models are created
                    // only now, when the collection enumerates them. The subscription below reads
                    // Children and not folders, because re-enumerating folders would build new,
                    // unsubscribed instances.
                    Children = new ObservableCollection<TreeViewItemViewModel>(folders.Concat<TreeViewItemViewModel>(sortedFiles));

                    Children.Where<TreeViewItemViewModel>(child => child is StorageBrowserNewFolderViewModel).ForEach(newFolder => (newFolder as StorageBrowserNewFolderViewModel).RemoveNewFolder += RemoveNewFolderEvent);
                    // The non-short-circuit & gives the same result as && for these bools.
                    // Children are checked only when the node is fully checked (true, not the null
                    // indeterminate state) and content had already been loaded.
                    if (_viewMode == ViewMode.MultiSelection & before)
                    {
                        if (this.IsSelectedCollection == true)
                        {
                            foreach (TreeViewItemViewModel tvwi in Children)
                            {
                                tvwi.IsSelectedCollection = true;
                            }
                        }
                    }
                    LoadingVisibility = Visibility.Collapsed;
                });
            }
        }
        private void RemoveNewFolderEvent(object sender, EventArgs e)
        {
            RemoveNewFolders();
        }
        /// <summary>
        /// Hidden and system directories are dropped only in MultiSourceSelection. In every other
        /// mode all directories are shown, because the HiddenFiles option applies only to files.
        /// </summary>
        private IEnumerable<IIndexDirectory> filterDirectories(IList<IIndexDirectory> dirs)
        {
            if (_viewMode == ViewMode.MultiSourceSelection)
            {
                return dirs.Where(dir => !dir.DirectoryInformation.Attributes.HasFlag(System.IO.FileAttributes.Hidden) && !dir.DirectoryInformation.Attributes.HasFlag(System.IO.FileAttributes.System));
            }
            return dirs;
        }
        /// <summary>
        /// Hidden files are dropped unless HiddenFiles is set, and MultiSourceSelection also drops
        /// system files. For example, a Hidden|System file with HiddenFiles set is still removed in
        /// MultiSourceSelection.
        /// </summary>
        private IEnumerable<IIndexFile> filterFiles(IList<IIndexFile> files)
        {
            IEnumerable<IIndexFile> result = _viewOptions.HasFlag(ViewOptions.HiddenFiles)
                ? files
                : files.Where<IIndexFile>(file => !file.FileInformation.Attributes.HasFlag(System.IO.FileAttributes.Hidden));
            if (_viewMode == ViewMode.MultiSourceSelection)
            {
                result = result.Where<IIndexFile>(file => !file.FileInformation.Attributes.HasFlag(System.IO.FileAttributes.System));
            }
            return result;
        }
        /// <summary>
        /// Does nothing until the directory's content is loaded. Otherwise it recurses into every
        /// folder child first, since placeholders are folder view models too, then removes
        /// placeholders from the index, detaches their handlers and rebuilds Children without them.
        /// </summary>
        public void RemoveNewFolders()
        {
            if (_directory.ContentLoaded)
            {
                Children.Where<TreeViewItemViewModel>(child => child is StorageBrowserFolderViewModel).ForEach(folder => (folder as StorageBrowserFolderViewModel).RemoveNewFolders());
                _directory.RemoveNewFolders();
                Children.Where<TreeViewItemViewModel>(child => child is StorageBrowserNewFolderViewModel).ForEach(newFolder => (newFolder as StorageBrowserNewFolderViewModel).RemoveNewFolder -= RemoveNewFolderEvent);
                Children = new ObservableCollection<TreeViewItemViewModel>(Children.Where(child => !(child is StorageBrowserNewFolderViewModel)));
            }
        }
        /// <summary>
        /// The folder is always inserted into the index. A view model is added at the top only if
        /// the node is already expanded. Otherwise expanding the node leaves it to LoadChildren,
        /// which wraps any IndexNewFolder entry as a placeholder and subscribes to it.
        /// </summary>
        public void CreateNewFolder()
        {
            IIndexDirectory newFolder = _directory.InsertNewFolder("New folder");
            if (this.IsExpanded)
            {
                StorageBrowserNewFolderViewModel newNewFolder = new StorageBrowserNewFolderViewModel(newFolder, this, _viewMode, _viewOptions);
                newNewFolder.RemoveNewFolder += RemoveNewFolderEvent;
                Children.Insert(0, newNewFolder);
            }
            else
            {
                this.IsExpanded = true;
            }
            ChildSelectionChanged();
        }
        /// <summary>
        /// Depth-first search: this node first, then each folder or placeholder subtree in order,
        /// and only then this node's direct file children. A selected file here is therefore found
        /// after any selection deeper in a sibling folder. The method returns null when nothing is
        /// selected.
        /// </summary>
        public TreeViewItemViewModel GetSelectedItem()
        {
            if (this.IsSelected)
            {
                return this;
            }
            foreach (TreeViewItemViewModel child in this.Children.Where<TreeViewItemViewModel>(child => child is StorageBrowserFolderViewModel || child is StorageBrowserNewFolderViewModel))
            {
                if (((StorageBrowserFolderViewModel)child).GetSelectedItem() != null)
                {
                    return ((StorageBrowserFolderViewModel)child).GetSelectedItem();
                }
            }
            foreach (TreeViewItemViewModel child in this.Children.Where<TreeViewItemViewModel>(child => child is StorageBrowserFileViewModel))
            {
                if (child.IsSelected)
                {
                    return child;
                }
            }
            return null;
        }
        public BitmapImage Image
        {
            get
            {
                // Falls back to the default folder icon while no image has been set.
                return _folderImage == null ? IconLoader.GetDefaultFolder() : _folderImage;
            }
            set
            {
                _folderImage = value;
            }
        }

        private void _directory_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            setSelectionState();
        }
        /// <summary>
        /// INTERMEDIATE maps to null, which is the indeterminate checkbox value. Any state not
        /// listed is shown as unchecked.
        /// </summary>
        private void setSelectionState()
        {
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
        /// <summary>
        /// Toggles the checkbox: checked or partly checked becomes unchecked, and unchecked becomes
        /// checked. An unlisted state leaves the checkbox unchanged.
        /// </summary>
        private void SelectFolder() 
        {
            switch (_directory.SelectionState)
            {
                case SelectionState.TRUE:
                    IsSelectedCollection = false;
                    break;
                case SelectionState.FALSE:
                    IsSelectedCollection = true;
                    break;
                case SelectionState.INTERMEDIATE:
                    IsSelectedCollection = false;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Multi-select modes open nodes that are partly selected, and single-select modes open
        /// nodes with a selected descendant. All other modes start collapsed.
        /// </summary>
        private void setInitialExpanded()
        {
            switch (_viewMode)
            {
                case ViewMode.MultiSelection:
                case ViewMode.MultiFolderSelection:
                    if (_directory.SelectionState == SelectionState.INTERMEDIATE)
                    {
                        this.IsExpanded = true;
                    }
                    break;
                case ViewMode.SingleFolderSelection:
                case ViewMode.SingleFolderSelectionFolderCreation:
                case ViewMode.SingleSelection:
                    if (_directory.ChildSelected)
                    {
                        this.IsExpanded = true;
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
