/*
 * A directory node in a selection tree whose rules depend on its ViewMode. Files and Directories
 * are loaded on first access by blocking on the subclass's LoadContents. Setting a directory's
 * SelectionState pushes the value down through ParentSelectionChanged to the loaded children. It
 * then reports up through ChildSelectionChanged, so the parent can recompute its state (TRUE,
 * FALSE or INTERMEDIATE in the multi modes) or clear other selections in the single modes. Changes
 * raise PropertyChanged for binding.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.Utilities.Collection;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

/// <summary>
/// Implements the <see cref="IIndexDirectory"/> as a virtual base class for platform-specific implementations.
/// </summary>
public abstract class IndexDirectoryBase : IIndexDirectory
{
	/// <summary>
	/// These fields stay null until LoadContents assigns them, and ContentLoaded checks both. Code
	/// that must not trigger a load reads the fields instead of the properties.
	/// </summary>
	protected IList<IIndexFile> _files;
	protected IList<IIndexDirectory> _directories;

    public abstract Task LoadContents(); 

    #region IIndexDirectory

    /// <inheritdoc cref="IIndexDirectory.Name"/>
    public string Name { get; set;  }
	
	/// <inheritdoc cref="IIndexDirectory.FullPath"/>
	public virtual string FullPath { get; set; }

	/// <inheritdoc cref="IIndexDirectory.RelativePath"/>
	public virtual string RelativePath { get; set; }

	/// <inheritdoc cref="IIndexDirectory.LabelName"/>
	public string LabelName { get; set; }

	/// <inheritdoc cref="IIndexDirectory.DirectoryInformation"/>
	public virtual IDirectoryInformation DirectoryInformation { get; set; }

	/// <inheritdoc cref="IIndexDirectory.Parent"/>
	public IIndexDirectory Parent { get; set; }
	
	/// <summary>
	/// Only ChildSelectionChanged, SingleSelectionHandler and ParentSelectionChanged write this
	/// field; it records whether some descendant holds a selection.
	/// </summary>
	private bool _childSelected;
	private bool _allChildrenSelected;

	public IndexDirectoryBase()
    {
		
    }

    public IndexDirectoryBase(string path, IIndexDirectory parent)
    {
		if(path != null)
        {
			// Trimming first makes "C:\Data\" yield "Data" instead of an empty name.
			Name = Path.GetFileName(path.TrimEnd('\\'));
			FullPath = path;
		}
		
		Parent = parent;
		// In the multi modes a new child takes the parent's state, so children loaded under an
		// already checked folder appear checked too. Because this goes through the setter, the
		// parent is also notified.
		if(parent != null && parent.SelectionMode.In(
			ViewMode.MultiSelection,
            ViewMode.MultiFolderSelection
		))
		{
			SelectionState = parent.SelectionState;
		}
	}


    /// <inheritdoc cref="IIndexDirectory.ContentLoaded"/>
    public bool ContentLoaded => _files != null && _directories != null;

	/// <inheritdoc cref="IIndexDirectory.Files"/>
	public IList<IIndexFile> Files 
	{
		get 
		{
			// Wait blocks the caller until loading finishes, so the first read of this getter does
			// the disk work synchronously.
			if(_files == null) { LoadContents().Wait(); }
			return _files;
		}
		set 
		{
			_files = value;
		}
    }

    /// <inheritdoc cref="IIndexDirectory.Directories"/>
    public IList<IIndexDirectory> Directories
	{
		get
		{
			if(_directories == null) { LoadContents().Wait();  }
			return _directories; 
		}
		set
		{
			_directories = value;
		}
    }
	
	/// <inheritdoc cref="IIndexDirectory.GetPath"/>
	public string GetPath()
	{
		return FullPath;
	}
	
	protected SelectionState _selectionState;
	/// <inheritdoc cref="IIndexDirectory.SelectionState"/>
	public SelectionState SelectionState
	{
		get 
		{
			return _selectionState;
		}
		set
		{
			// Assigning the current value does nothing and raises no notification.
			if(_selectionState != value)
            {
				_selectionState = value;
                // Children are updated before the parent is told, so when the parent recomputes
                // from its children this node's new state is already in place. Only a TRUE value
                // passes this node up, which lets single-selection ancestors clear other items;
                // other values pass null.
                SetChildrenSelectionState(value);
                if (value == SelectionState.TRUE)
                {
                    NotifyParentOfChangedSelection(this);
                }
                else
                {
                    NotifyParentOfChangedSelection();
                }
                
				OnPropertyChanged();
			}
		}
	}

	/// <inheritdoc cref="IIndexDirectory.ChildSelected"/>
	public bool ChildSelected => _childSelected;

	/// <inheritdoc cref="IIndexDirectory.AllChildrenSelected"/>
	public bool AllChildrenSelected 
	{
		get 
		{
			return _allChildrenSelected;
		}
		set 
		{
			if(_allChildrenSelected != value)
			{
				_allChildrenSelected = value;
                OnPropertyChanged();
            }
		}
	}

	private ViewMode _selectionMode;
	/// <inheritdoc cref="IIndexDirectory.SelectionMode"/>
	public ViewMode SelectionMode { 
		get {
			return _selectionMode;
		}
		set {
			_selectionMode = value;
			// Only loaded children receive the new mode, and checking ContentLoaded first keeps
			// the Directories read below from triggering a load.
			if(ContentLoaded)
			{
				// The cast requires every child directory to derive from IndexDirectoryBase.
				Directories.ForEach(dir => {
					((IndexDirectoryBase)dir).SelectionMode = value;
				});
			}
		}
	}

    private void NotifyParentOfChangedSelection(IIndexItem changedItem = null)
    {
        if(Parent is IndexDirectoryBase dir)
        {
            dir.ChildSelectionChanged(changedItem);
        }
    }

    /// <inheritdoc cref="IIndexDirectory.SetChildrenSelectionState(SelectionState)"/>
    private void SetChildrenSelectionState(SelectionState value)
    {
        // The fields are read here so that unloaded children are not loaded just to pass a state
        // on.
        if(_directories != null)
        {
            _directories.ForEach(dir => {
                ((IndexDirectoryBase)dir).ParentSelectionChanged(value);
            });
        }

        if(_files != null)
        {
            // In the multi modes files take the parent's value, and in MultiSourceSelection they
            // are always reset to FALSE. Files are left untouched in the single modes.
            switch(SelectionMode)
            {
                case ViewMode.MultiSelection:
                case ViewMode.MultiFolderSelection:
                    foreach (var file in Files)
                    {
                        ((IndexFileBase)file).ParentSelectionChanged(value);
                    }
                break;
                case ViewMode.MultiSourceSelection:
                    foreach (var file in Files)
                    {
                        ((IndexFileBase)file).ParentSelectionChanged(SelectionState.FALSE);
                    }
                break;
            }
        }
    }

    /// <summary>
    /// Called by a child after its selection changed; changedItem is that child, or null when the
    /// caller only reports a recomputed state.
    /// </summary>
    public void ChildSelectionChanged(IIndexItem changedItem = null)
    {
		switch(SelectionMode)
        {
            case ViewMode.SingleSelection:
                SingleSelectionHandler(changedItem);
            break;
            case ViewMode.SingleFolderSelection:
            case ViewMode.SingleFolderSelectionFolderCreation:
                // The single-folder modes ignore changes reported by files but still handle a null
                // report.
                if (changedItem is IIndexDirectory || changedItem == null)
                {
                    SingleSelectionHandler(changedItem);
                }
            break;
            case ViewMode.MultiSelection:
            case ViewMode.MultiFolderSelection:
                SelectionState newState;
                
                // With two subfolders TRUE and one file FALSE, both tests fail and the result is
                // INTERMEDIATE. A directory with no children passes the first test because All is
                // true for an empty list. A null entry fails both tests, which forces
                // INTERMEDIATE.
                if(Directories.All(IsDirectorySelected) && Files.All(IsFileSelected))
                {
                    newState = SelectionState.TRUE;
                    _childSelected = true;
                }
                else if(Files.All(IsFileNotSelected) && Directories.All(IsDirectoryNotSelected))
                {
                    newState = SelectionState.FALSE;
                    _childSelected = false;
                }
                else
                {
                    newState = SelectionState.INTERMEDIATE;
                    _childSelected = true;
                }

                if(SelectionState != newState)
                {
                    // The field is written instead of the property, so the mixed states of the
                    // children are not overwritten by a push down. Notifying the parent then
                    // carries the recomputation up to the root.
                    _selectionState = newState;
                    OnPropertyChanged(nameof(SelectionState));
                     NotifyParentOfChangedSelection();
                }
            break;
            case ViewMode.MultiSourceSelection:
                // In this mode a directory with a selected child, or a child that itself has a
                // selected descendant, is forced to FALSE. Selecting contents therefore clears the
                // folder itself, and IsChildSelected lets this reach past grandchildren.
                if(Directories.Any(IsDirectorySelected) 
                    || Files.Any(IsFileSelected) 
                    || Directories.Any(IsChildSelected))
                    {
                        _childSelected = true;
                        _selectionState = SelectionState.FALSE;
                    }
                    else 
                    {
                        _childSelected = false;
                    }
                // In this mode the notification and the upward report happen on every call, even
                // when nothing changed.
                OnPropertyChanged(nameof(SelectionState));
                NotifyParentOfChangedSelection();
            break;
        }
        // This runs after every mode, including modes not listed in the switch.
        AllChildrenSelected = CheckAllChildrenSelected();
    }

    private bool IsDirectorySelected(IIndexDirectory directory)
    {
        // Null entries count as neither selected nor unselected in all four checks.
        if(directory == null)
            return false;
            
        return directory.SelectionState == SelectionState.TRUE;
    }

    private bool IsFileSelected(IIndexFile file)
    {
        if(file == null)
            return false;
            
        return file.SelectionState == SelectionState.TRUE;
    }

    private bool IsChildSelected(IIndexDirectory directory)
    {
        if(directory == null)
            return false;
        return directory.ChildSelected;
    }

    private bool IsFileNotSelected(IIndexFile file)
    {
        if(file == null)
            return false;
            
        return file.SelectionState == SelectionState.FALSE;
    }

    private bool IsDirectoryNotSelected(IIndexDirectory directory)
    {
        if(directory == null)
            return false;
            
        return directory.SelectionState == SelectionState.FALSE;
    }

    /// <summary>
    /// ChildSelected still holds the state from before this change. Each other selected item is set
    /// to FALSE, and those setters re-enter this handler. With a null ChangedItem nothing is
    /// cleared.
    /// </summary>
    private void SingleSelectionHandler(IIndexItem? ChangedItem)
    {
        // unselect all others in case there is a selected one
        if(ChildSelected)
        {
            // Result blocks, though GetSelectedItems finishes synchronously anyway.
            GetSelectedItems().Result.ForEach(item =>{
                if(ChangedItem != null && item != ChangedItem)
                {
                    item.SelectionState = SelectionState.FALSE;
                }
            });
        }

        // The same item is passed up, so each ancestor also clears selections in other branches.
        NotifyParentOfChangedSelection(ChangedItem);

        // The flag is recomputed after the clearing above, from whether the changed item ended up
        // TRUE.
        if(ChangedItem != null && ChangedItem.SelectionState == SelectionState.TRUE)
        {
            _childSelected = true;
        }
        else
        {
            _childSelected = false;
        }
    }

    /// <inheritdoc cref="IIndexDirectory.ParentSelectionChanged(SelectionState)"/>
    public virtual void ParentSelectionChanged(SelectionState selection)
    {
        // The single modes leave the state alone, but they still raise the notification and visit
        // the children.
        switch(SelectionMode)
        {
            case ViewMode.MultiSelection:
            case ViewMode.MultiFolderSelection:
                _selectionState = selection;
                break;
            case ViewMode.MultiSourceSelection:
                _childSelected = false;
                _selectionState = SelectionState.FALSE;
            break;
        }
        OnPropertyChanged(nameof(SelectionState));
        // The value received is passed on, not this node's own state, so in MultiSourceSelection
        // the descendants are cleared as well.
        SetChildrenSelectionState(selection);
    }

	/// <inheritdoc cref="IIndexDirectory.SelectAllChildren()"/>"
	public void SelectAllChildren()
	{
		// Reading Directories and Files may load contents. Each assignment goes through the
		// child's setter, which reports back to this directory once per child. In
		// MultiSourceSelection, hidden and system entries are skipped.
		filterDirectories(Directories).ForEach(dir => {
			((IndexDirectoryBase)dir).SelectionState = SelectionState.TRUE;
		});
		filterFiles(Files).ForEach(file => {
			((IndexFileBase)file).SelectionState = SelectionState.TRUE;
		});
	}

    /// <inheritdoc cref="IIndexDirectory.DeselectAllChildren()"/>"
    public void DeselectAllChildren()
	{
		if(ContentLoaded)
        {
            // The recursion comes first because in MultiSourceSelection a folder with selected
            // contents is already FALSE. Setting FALSE on it would then do nothing, and its
            // descendants would never be cleared.
            filterDirectories(Directories).ForEach(dir => {
                ((IndexDirectoryBase)dir).DeselectAllChildren();
                ((IndexDirectoryBase)dir).SelectionState = SelectionState.FALSE;
            });
            filterFiles(Files).ForEach(file => {
                ((IndexFileBase)file).SelectionState = SelectionState.FALSE;
            });
        }
	}
    
	/// <inheritdoc cref="IIndexDirectory.CheckAllChildrenSelected()"/>"
	public bool CheckAllChildrenSelected()
	{
		// This loads contents if needed. Empty lists count as fully selected, because All is true
		// for an empty sequence.
		if(filterDirectories(Directories).All(dir => ((IndexDirectoryBase)dir).SelectionState == SelectionState.TRUE)){
			return filterFiles(Files).All(file => ((IndexFileBase)file).SelectionState == SelectionState.TRUE);
		}
		return false;
	}
	
	/// <inheritdoc cref="IIndexDirectory.InsertNewFolder()"/>"
	public IIndexDirectory InsertNewFolder(string name)
	{
		// Reading Directories loads the real contents first, and index 0 puts the placeholder at
		// the top. The name is set again after construction, overwriting the value the base
		// constructor took from the path.
		var newFolder = new IndexNewFolder(FullPath + Path.DirectorySeparatorChar + name, this);
		newFolder.Name = name;
		Directories.Insert(0, newFolder);
		return newFolder;
	}

    /// <inheritdoc cref="IIndexDirectory.RemoveNewFolders()"/>"
    public void RemoveNewFolders()
    {
        if (ContentLoaded)
        {
            // A new list replaces the old one, so any reference held to the previous list still
            // contains the placeholders.
            _directories = _directories.Where(dir => dir is not IndexNewFolder).ToList();
        }
    }

    /// <inheritdoc cref="IIndexItem.GetSelectedItems()"/>
    public async Task<List<IIndexItem>> GetSelectedItems()
	{
		List<IIndexItem> selectedItems = new List<IIndexItem>();
		if(SelectionState == SelectionState.TRUE)
		{
			selectedItems.Add(this);
		}
		else if(ChildSelected || SelectionState == SelectionState.INTERMEDIATE)
		{
			Directories.ForEach(directory => {
				if(directory.SelectionState == SelectionState.TRUE)
				{
					selectedItems.Add(directory);
				} 
				else if(directory.ChildSelected || directory.SelectionState == SelectionState.INTERMEDIATE)
				{
					selectedItems.AddRange(directory.GetSelectedItems().Result);
				}
            });

			// Files are not filtered here, unlike in SelectAllChildren.
			selectedItems.AddRange(Files.Where(f => ((IndexFileBase)f).SelectionState == SelectionState.TRUE));
		}
        
        return selectedItems;
	}

    /// <summary>
    /// Filters the given <see cref="IIndexDirectory.Directories"/> if the SelectionMode is <see cref="ViewMode.MultiSourceSelection"/>. If not, returns everything.
    /// </summary>
    /// <param name="dirs"></param>
    /// <returns></returns>
    private IEnumerable<IIndexDirectory> filterDirectories(IList<IIndexDirectory> dirs)
    {
        if(SelectionMode == ViewMode.MultiSourceSelection)
        {
            // This reads DirectoryInformation for every child, which for local directories reads
            // the disk on first use.
            return dirs.Where(dir => !dir.DirectoryInformation.Attributes.HasFlag(FileAttributes.Hidden) && !dir.DirectoryInformation.Attributes.HasFlag(FileAttributes.System));
        }

        return dirs;
    }

    /// <summary>
    /// Filters the given <see cref="IIndexDirectory.Files"/> if the SelectionMode is <see cref="ViewMode.MultiSourceSelection"/>. If not, returns everything.
    /// </summary>
    /// <param name="files"></param>
    /// <returns></returns>
    private IEnumerable<IIndexFile> filterFiles(IList<IIndexFile> files)
    {
        if(SelectionMode == ViewMode.MultiSourceSelection)
        {
            return files.Where(file => !file.FileInformation.Attributes.HasFlag(FileAttributes.Hidden) && !file.FileInformation.Attributes.HasFlag(FileAttributes.System));
        }

        return files;
    }

    #endregion IIndexDirectory

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
	    // CallerMemberName supplies the name of the calling property when no name is given.
	    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion INotifyPropertyChanged
}
