/*
 * Backs one node of a WPF tree of index items, holding its parent, its children and the IIndexItem
 * it shows, and raising PropertyChanged for bindings. With lazy loading, a shared placeholder
 * child stands in until the first expansion, when a subclass's LoadChildren fills the list.
 * Selection flows upward: IsSelected and ChildSelected make the parent recompute ChildSelected
 * from its children, up to the root, and GetSelectedChild follows that trail back down. The view
 * mode given at construction fixes which checkboxes and context menu show, while the label and
 * select-all commands act on the item and its parent directory.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.ViewModels
{
    public class TreeViewItemViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Shared placeholder put into every lazily loaded child list. It is built by the private
        /// constructor, so it has no item, no child list and no commands, and HasDummyChild
        /// recognizes it by reference.
        /// </summary>
        private static readonly TreeViewItemViewModel DummyChild = new TreeViewItemViewModel();
        private ObservableCollection<TreeViewItemViewModel> _children;
        private readonly TreeViewItemViewModel _parent;

        private IIndexItem _item;


        private bool _isExpanded;
        protected bool _isSelected;
        public ICommand AddLabelClick { get; set; }
        public ICommand RemoveLabelClick { get; set; }
        public ICommand EditLabelClick { get; set; }
        public ICommand StopEditLabelCommand { get; set; }
        public ICommand ItemRowClick { get; set; }
        public ICommand SelectAllClick { get; set; }
        public ICommand DeselectAllClick { get; set; }

        protected bool? _isSelectedCollection = false;
        private ViewMode _viewMode;

        private System.Windows.Visibility _folderCheckboxVisibility = System.Windows.Visibility.Collapsed;
        private System.Windows.Visibility _fileCheckboxVisibility = System.Windows.Visibility.Collapsed;
        private System.Windows.Visibility _itemContextMenuVisibility = System.Windows.Visibility.Collapsed;
        private bool _labelVisibility;
        private bool _labelEditing;
        private bool _childSelected;
        private bool _allSelected;

        /// <summary>
        /// With lazyLoadChildren set, the list starts with only the placeholder, so the tree shows
        /// an expander before any real child exists. The item's parent directory is watched so that
        /// AllSelected is recomputed whenever that parent raises PropertyChanged; an item without a
        /// parent is not watched.
        /// </summary>
        protected TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoadChildren, ViewMode viewMode,
            IIndexItem item)
        {
            _parent = parent;
            this._item = item;
            _children = new ObservableCollection<TreeViewItemViewModel>();
            if (lazyLoadChildren)
                _children.Add(DummyChild);
            _viewMode = viewMode;
            this.setViewMode(viewMode);
            AddLabelClick = new RelayCommand(AddLabel);
            RemoveLabelClick = new RelayCommand(RemoveLabel);
            EditLabelClick = new RelayCommand(EditLabel);
            StopEditLabelCommand = new RelayCommand(StopEditLabel);
            SelectAllClick = new RelayCommand(SelectAll);
            DeselectAllClick = new RelayCommand(DeselectAll);
            if (_item?.Parent != null) _item.Parent.PropertyChanged += _item_PropertyChanged;
        }

        private TreeViewItemViewModel()
        {
        }

        public ObservableCollection<TreeViewItemViewModel> Children
        {
            get { return _children; }
            set
            {
                _children = value;
                OnPropertyChanged("Children");
            }
        }

        /// <summary>
        /// Recomputes AllSelected from the parent directory; the result is false when the item has
        /// no parent.
        /// </summary>
        private void _item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            AllSelected = _item.Parent?.CheckAllChildrenSelected() ?? false;
        }
        /// <summary>
        /// True only while the list is exactly the one placeholder, which means the children have
        /// not been loaded yet.
        /// </summary>
        public bool HasDummyChild
        {
            get { return this.Children.Count == 1 && this.Children[0] == DummyChild; }
        }

        /// <summary>
        /// The ancestor walk and the lazy-load check run on every set to true, even when the value
        /// was already true. The placeholder check keeps LoadChildren from running a second time.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }

                // Expand all the way up to the root.
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;

                // Lazy load the child items, if necessary.
                if (_isExpanded && HasDummyChild)
                {
                    this.Children.Remove(DummyChild);
                    this.LoadChildren();
                }
            }
        }

        /// <summary>
        /// The parent is told only on a real change, and it then recomputes ChildSelected from all
        /// its children. PropertyChanged is raised on every set, even when the value is unchanged.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;

                    this.Parent?.ChildSelectionChanged();
                }
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Checkbox state for collecting this item. True and false are copied to the item's
        /// SelectionState, while null is kept only here and leaves the item unchanged;
        /// PropertyChanged fires on every set.
        /// </summary>
        public bool? IsSelectedCollection
        {
            get
            {
                return _isSelectedCollection;
            }
            set
            {
                if (value != _isSelectedCollection)
                {

                        _isSelectedCollection = value;
                        if(value == true) _item.SelectionState = SelectionState.TRUE;
                        else if (value == false) _item.SelectionState = SelectionState.FALSE;

                    
                }
                OnPropertyChanged("IsSelectedCollection");
            }
        }

        public System.Windows.Visibility FolderCheckboxVisibility
        {
            get { return _folderCheckboxVisibility; }
            set 
            { 
                _folderCheckboxVisibility = value;
                OnPropertyChanged("FolderCheckboxVisibility");
            }
        }

        public System.Windows.Visibility FileCheckboxVisibility
        {
            get { return _fileCheckboxVisibility; }
            set
            {
                _fileCheckboxVisibility = value;
                OnPropertyChanged("FileCheckboxVisibility");
            }
        }

        public System.Windows.Visibility ItemContextMenuVisibility
        {
            get { return _itemContextMenuVisibility; }
            set
            {
                _itemContextMenuVisibility = value;
                OnPropertyChanged("ItemContextMenuVisibility");
            }
        }

        /// <summary>
        /// Maps the view mode to visibilities. MultiSelection and MultiSourceSelection show both
        /// checkboxes, MultiFolderSelection shows only the folder one, and only
        /// MultiSourceSelection shows the context menu. SingleSelection and any unlisted value keep
        /// the collapsed defaults from the field initializers.
        /// </summary>
        private void setViewMode(ViewMode viewMode)
        {
            switch (viewMode)
            {
                case ViewMode.NoSelection:
                    this.FolderCheckboxVisibility = System.Windows.Visibility.Collapsed;
                    this.FileCheckboxVisibility = System.Windows.Visibility.Collapsed;
                    this.ItemContextMenuVisibility = Visibility.Collapsed;
                    break;
                case ViewMode.SingleFolderSelection:
                    this.FolderCheckboxVisibility = System.Windows.Visibility.Collapsed;
                    this.FileCheckboxVisibility = System.Windows.Visibility.Collapsed;
                    ItemContextMenuVisibility = Visibility.Collapsed;
                    break;
                case ViewMode.SingleFolderSelectionFolderCreation:
                    this.FolderCheckboxVisibility = Visibility.Collapsed;
                    this.FileCheckboxVisibility = System.Windows.Visibility.Collapsed;
                    this.ItemContextMenuVisibility = Visibility.Collapsed;
                    break;
                case ViewMode.MultiSelection:
                    this.FolderCheckboxVisibility = System.Windows.Visibility.Visible;
                    this.FileCheckboxVisibility = System.Windows.Visibility.Visible;
                    this.ItemContextMenuVisibility = Visibility.Collapsed;
                    break;
                case ViewMode.MultiSourceSelection:
                    this.FolderCheckboxVisibility = System.Windows.Visibility.Visible;
                    this.FileCheckboxVisibility = System.Windows.Visibility.Visible;
                    this.ItemContextMenuVisibility = Visibility.Visible;
                    break;
                case ViewMode.MultiFolderSelection:
                    this.FolderCheckboxVisibility = System.Windows.Visibility.Visible;
                    this.FileCheckboxVisibility = System.Windows.Visibility.Collapsed;
                    this.ItemContextMenuVisibility = Visibility.Collapsed;
                    break;
                case ViewMode.SingleSelection:
                    break;
                
            }
        }

        
        public bool ChildSelected
        {
            get { return _childSelected; }
            // At the root, which has no parent, the value is stored and announced even when
            // unchanged. Every set forwards to the parent, so each ancestor recomputes in turn.
            // Example: selecting grandchild B under A under root R makes A recompute ChildSelected
            // as true, then R recomputes true, and R ends the climb.
            set {
                if (value != _childSelected || this.Parent == null)
                {
                    _childSelected = value;
                    OnPropertyChanged("ChildSelected");
                }
                this.Parent?.ChildSelectionChanged();
            }
        }

        /// <summary>
        /// Depth-first search that descends only into nodes whose ChildSelected is set, skipping
        /// untouched branches. It returns this node if it is selected, otherwise the first selected
        /// descendant in Children order, or null if none is found.
        /// </summary>
        public TreeViewItemViewModel GetSelectedChild()
        {
            if (IsSelected)
            {
                return this;
            }
            else if (ChildSelected)
            {
                foreach (TreeViewItemViewModel child in Children)
                {
                    TreeViewItemViewModel result = child.GetSelectedChild();
                    if (result != null)
                    {
                        return result;
                    }
                }
                
            }
            return null;
        }

        /// <summary>
        /// True when any direct child is selected or has a selected descendant. The placeholder
        /// counts as neither, so a node whose children are not loaded reports false.
        /// </summary>
        public void ChildSelectionChanged()
        {
            ChildSelected = Children.Any(child => child.IsSelected || child.ChildSelected);
        }
        
        /// <summary>
        /// Called on the first expansion of a lazily loaded node, after the placeholder is removed.
        /// Subclasses add the real children here; the base adds none.
        /// </summary>
        protected virtual void LoadChildren()
        {
        }

        public TreeViewItemViewModel Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Reads and writes straight through to the item's LabelName, where null means the item has
        /// no label.
        /// </summary>
        public string LabelName
        {
            get { return _item.LabelName; }
            set
            {
                _item.LabelName = value;
                OnPropertyChanged("LabelName");
            }
        }

        public bool LabelVisibility
        {
            get { return _labelVisibility; }
            set
            {
                _labelVisibility = value;
                OnPropertyChanged("LabelVisibility");
            }
        }

        public bool LabelEditing
        {
            get { return _labelEditing; }
            set
            {
                _labelEditing = value;
                OnPropertyChanged("LabelEditing");
            }
        }

        /// <summary>
        /// A missing label is created from the item name, and an existing one is opened for
        /// editing.
        /// </summary>
        public void LabelKeyPressed()
        {
            if (LabelName == null) AddLabel();
            else EditLabel();
        }
        /// <summary>
        /// Seeds the label with the item's own name, then shows it and opens it for editing.
        /// </summary>
        private void AddLabel()
        {
            LabelName = _item.Name;
            LabelVisibility = true;
            LabelEditing = true;
        }

        /// <summary>
        /// Clears and hides the label, leaving LabelEditing as it is.
        /// </summary>
        private void RemoveLabel()
        {
            LabelName = null;
            LabelVisibility = false;
        }

        private void EditLabel()
        {
            LabelEditing = true;
        }

        /// <summary>
        /// Ends editing. Only an exact empty string clears and hides the label; any other value
        /// marks the item through IsSelectedCollection, which sets its SelectionState to TRUE.
        /// </summary>
        private void StopEditLabel()
        {
            LabelEditing = false;
            if (this.LabelName == string.Empty)
            {
                this.LabelName = null;
                LabelVisibility = false;
            }
            else
            {
                this.IsSelectedCollection = true;
            }
        }

        /// <summary>
        /// Whether all children of the item's parent directory are selected, refreshed by the
        /// handler on that parent's PropertyChanged.
        /// </summary>
        public bool AllSelected
        {
            get { return _allSelected; }
            set
            {
                _allSelected = value;
                OnPropertyChanged("AllSelected");
            }
        }

        /// <summary>
        /// Toggles the selection: when everything is already selected it deselects all, otherwise
        /// it selects all.
        /// </summary>
        public void SelectAllKeyPressed()
        {
            if (AllSelected) DeselectAll();
            else SelectAll();
        }
        /// <summary>
        /// Both this and DeselectAll act on the children of the item's parent directory; when there
        /// is no parent, nothing happens.
        /// </summary>
        private void SelectAll()
        {
            _item.Parent?.SelectAllChildren();
        }

        public void DeselectAll()
        {
            _item.Parent?.DeselectAllChildren();
        }


        #region Presentation Members

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the name when it is omitted, although the setters here pass
        /// names explicitly. Without subscribers, nothing is raised.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion // INotifyPropertyChanged Members
        #endregion // Presentation Members
    }}
