/*
 * Presents one indexed file as a row in the storage browser tree. The row's checkbox follows the
 * file's SelectionState: it is synced when the row is built and again whenever the file raises
 * PropertyChanged, and clicking the row flips it. Size, dates and attributes are read from
 * FileInformation only when a binding asks for them, and they are re-announced only when the row
 * becomes selected.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Utils;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.ViewModels;

public class StorageBrowserFileViewModel : TreeViewItemViewModel
{
    private readonly IIndexFile _file;

    private BitmapImage _fileImage;

    private ViewMode _viewMode;

    public StorageBrowserFileViewModel(IIndexFile file, TreeViewItemViewModel parentFolder,
        ViewMode viewMode) : base(parentFolder, false, viewMode, file)
    {
        _file = file;
        _viewMode = viewMode;

        // Any property change on the file, not just SelectionState, re-runs SetSelectionState so
        // the checkbox keeps up with the index.
        _file.PropertyChanged += _file_PropertyChanged;
        ItemRowClick = new RelayCommand(SelectFile);
        // Sets the starting state, so a file already marked TRUE shows as checked right away.
        SetSelectionState();
    }

    public string FileName => _file.Name;

    public string FullPath => _file.FullPath;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Assigning the current value returns early, so the parent is not notified and the
            // metadata is not refreshed again.
            if (value == _isSelected) return;

            _isSelected = value;

            OnPropertyChanged(nameof(IsSelected));

            // The parent is told only after the new value is stored, so it reads the updated
            // state.
            Parent?.ChildSelectionChanged();

            if (_isSelected)
            {
                //Once the user selects the item - load all the figure data for it
                //As fetching the file information is expensive - we don't do it up front
                //When iterating over every item in the list
                UpdateMetaData();
            }
        }
    }

    public Visibility CheckboxVisibility => FileCheckboxVisibility;

    /// <summary>
    /// Raises notifications only; the bindings then call the getters below, which do the actual
    /// FileInformation reads.
    /// </summary>
    private async Task UpdateMetaData()
    {
        OnPropertyChanged(nameof(Size));
        OnPropertyChanged(nameof(CreationDate));
        OnPropertyChanged(nameof(ModificationDate));
        OnPropertyChanged(nameof(Attributes));
    }

    #region Properties

    public string Size => _file.FileInformation.Size.ToString() ?? "no size";

    public string CreationDate => _file.FileInformation.CreationTimeUtc.ToString() ?? "no creation date";

    public string ModificationDate => _file.FileInformation.LastWriteTimeUtc.ToString() ?? "no modification date";

    public string Attributes => _file.FileInformation.Attributes.ToString() ?? "no attributes";

    public BitmapImage Image
    {
        // Falls back to the default file icon until an image is assigned; the setter raises no
        // notification.
        get => _fileImage ?? IconLoader.GetDefaultFile();
        set => _fileImage = value;
    }

    #endregion

    #region Private Methods

    private void _file_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        SetSelectionState();
    }

    private void SetSelectionState()
    {
        // Only TRUE counts as checked; every other state clears the checkbox.
        switch (_file.SelectionState)
        {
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
        // Clicks on file rows are ignored in MultiFolderSelection mode.
        if (_viewMode is ViewMode.MultiFolderSelection)
            return;

        // Toggles between TRUE and FALSE; any other state leaves the checkbox as it is.
        switch (_file.SelectionState)
        {
            case SelectionState.TRUE:
                IsSelectedCollection = false;
                break;
            case SelectionState.FALSE:
                IsSelectedCollection = true;
                break;
        }
    }

    #endregion
}
