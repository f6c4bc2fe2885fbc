/*
 * A leaf node of the selection tree. Setting SelectionState reports the change to the parent
 * directory, which recomputes its own state. ParentSelectionChanged is the downward path and
 * writes the field directly, so a state pushed down from the parent is not echoed back up.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System.ComponentModel;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

public abstract class IndexFileBase : IIndexFile
{
	public string Name { get; set; }
	
	public string FullPath { get; set; }

	public string RelativePath { get; set; }

	public string LabelName { get; set; }

	public virtual IFileInformation FileInformation { get; set; }
	
	public IIndexDirectory Parent { get; set; }

	public IndexFileBase() {}

    public IndexFileBase(string fileName, IIndexDirectory parent)
    {
		if(fileName != null)
        {
			Name = Path.GetFileName(fileName);
			FullPath = fileName;
		}
		Parent = parent;
		// Only MultiSelection copies the parent's state here, while directories also copy it in
		// MultiFolderSelection.
		if(parent != null && parent.SelectionMode == ViewMode.MultiSelection)
		{
			SelectionState = parent.SelectionState;
		}
	}

    public string GetPath()
    {
        return FullPath;
    }

	protected SelectionState _selectionState;
	public SelectionState SelectionState
	{
		get 
		{
			return _selectionState;
		}
		set
		{
			if(_selectionState != value) 
            {
				_selectionState = value;
				if(Parent != null)
                {
					((IndexDirectoryBase)Parent).ChildSelectionChanged(this);
				}
				OnPropertyChanged();
			}
		}
	}

	/// <inheritdoc cref="IIndexDirectory.ParentSelectionChanged"/>
	public void ParentSelectionChanged(SelectionState selection)
	{
		// The parent is not notified, so it is not asked to recompute once per file while it is
		// pushing a state down.
		_selectionState = selection;
		OnPropertyChanged(nameof(SelectionState));
	}
	#region INotifyPropertyChanged

	public event PropertyChangedEventHandler? PropertyChanged;
	protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
	#endregion INotifyPropertyChanged
}
