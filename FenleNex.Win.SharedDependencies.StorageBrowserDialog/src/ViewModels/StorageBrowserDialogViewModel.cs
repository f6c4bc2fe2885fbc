/*
 * Backs a storage browsing dialog. It wraps a StorageBrowserViewModel that holds the tree and
 * mirrors that model's selection into bindable properties. It also turns the view mode and the
 * view option flags into button text, enabled states and panel visibilities. The constructor
 * builds the inner model on the first container's index root, wires the commands and the change
 * handler, and applies the mode and then the options. It then replays a count change so the
 * buttons match the current selection. Changes in the tree then flow through
 * _storageBrowserVM_PropertyChanged. The commands either close the dialog through the
 * DialogServiceComponent or hand report requests to the caller's action.
 */
using DialogComponent;
using Localization;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Utils;
using FenleNex.Win.SharedDependencies.StorageBrowser.ViewModels;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels
{
    public class StorageBrowserDialogViewModel : INotifyPropertyChanged
    {
        private StorageBrowserViewModel _storageBrowserVM;
        private DialogServiceComponent _dialogService;
        private string _selectedFolder;
        private string _selectedFile;
        /// <summary>
        /// Holds the last directory that was not null. It is kept when the tree reports no selected
        /// directory, so SelectedFolder keeps its last path instead of going blank.
        /// </summary>
        private StorageBrowserFolderViewModel _selectedFolderViewModel;
        private List<StorageContainerViewModel> _rootList;
        private IStorageContainer _selectedRoot;
        private ViewMode _viewMode;
        /// <summary>
        /// Backs NewFolderVisibility and starts collapsed until setViewMode shows it for the
        /// folder-creation mode.
        /// </summary>
        private Visibility _fileCheckboxVisibility = Visibility.Collapsed;
        private Visibility _selectCancelVisibility;
        private Visibility _selectedFolderVisibility;
        private Visibility _noSelectionVisibility = Visibility.Collapsed;
        private bool _isSelectFolderEnabled;
        private string _selectButtonText;
        private ViewOptions _viewOptions;
        /// <summary>
        /// The caller's callback for report requests. When it is null,
        /// GenerateReportFromSelectedFolders does nothing.
        /// </summary>
        private Action<StorageBrowserEventArgs> _action;
        private bool _textPreview;
        private bool _reportGeneration;
        private bool _showInExplorer;
        private bool _isGenerateReportEnabled;
        private string _previewContent;
        public event PropertyChangedEventHandler? PropertyChanged;

        public ICommand NewFolderClick { get; set; }
        public ICommand OkClick { get; set; }
        public ICommand CancelClick { get; set; }
        public ICommand GenerateReportClick { get;  set; }
        public ICommand ShowInExplorerClick { get; set; }


        /// <summary>
        /// storageContainers must hold at least one entry, because index 0 seeds the inner model.
        /// The tree must also have a first root node for SetDefaultSelectedFolder to read.
        /// </summary>
        public StorageBrowserDialogViewModel(List<IStorageContainer> storageContainers, ViewMode viewMode, ViewOptions viewOptions, Action<StorageBrowserEventArgs> action, DialogServiceComponent dialogService)
        {
            // Only the first container's index root is browsed at start. Choosing another
            // container through SelectedRoot repoints the tree later.
            this._storageBrowserVM = new StorageBrowserViewModel(storageContainers[0].IndexRoot, viewMode, viewOptions);
            this._dialogService = dialogService;
            this.NewFolderClick = new RelayCommand(CreateNewFolder);
            this.OkClick = new RelayCommand(OKCloseDialog);
            this.CancelClick = new RelayCommand(CancelCloseDialog);
            this.GenerateReportClick = new RelayCommand(GenerateReportFromSelectedFolders);
            this.ShowInExplorerClick = new RelayCommand(ShowPathInExplorer);
            this._storageBrowserVM.PropertyChanged += _storageBrowserVM_PropertyChanged;
            // Set before RootList, because the RootList setter collapses it again when exactly one
            // container is given.
            this.RootListVisibility = Visibility.Visible;
            SetDefaultSelectedFolder();
            this.RootList = storageContainers.Select(isc =>
            {
                return new StorageContainerViewModel(isc);
            }).ToList<StorageContainerViewModel>();
            this._viewMode = viewMode;
            // Runs after _viewMode is assigned because the switch reads it. setViewOptions must
            // come after, since it overrides two of the visibilities set here.
            setViewMode();

            this._action = action;

            this._viewOptions = viewOptions;
            setViewOptions();
            // Replays a SelectedDirectoriesCount change so the initial Select state, its text and
            // the report flag follow the same rules as live updates. For example, in
            // MultiSourceSelection with nothing checked, Select ends disabled.
            _storageBrowserVM_PropertyChanged(_storageBrowserVM, new PropertyChangedEventArgs("SelectedDirectoriesCount"));
        }

        private void _storageBrowserVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The ?? operators keep the previous directory and path whenever the tree reports no
            // selected directory.
            _selectedFolderViewModel = _storageBrowserVM.SelectedDirectory ?? _selectedFolderViewModel;
            this.SelectedFolder = _selectedFolderViewModel?.FullPath ?? this.SelectedFolder;

            // A directory selection enables reports. A file selection disables them and, through
            // the SelectedFile setter, may load a text preview. The mode branches below can
            // overwrite the report flag afterwards.
            if (e.PropertyName == "SelectedDirectory")
            {
                this.IsGenerateReportEnabled = true;
            }
            if (e.PropertyName == "SelectedFile")
            {
                this.SelectedFile = _storageBrowserVM.SelectedFile?.FullPath;
                this.IsGenerateReportEnabled = false;
            }
            // In MultiSourceSelection the checked count drives both buttons. With 3 checked,
            // SelectSourcesButtonText is formatted with 3, and with 1 the singular text is used.
            // The positive branch reacts only to SelectedDirectoriesCount events, while the zero
            // branch applies on any event.
            if (_viewMode == ViewMode.MultiSourceSelection)
            {
                if (e.PropertyName == "SelectedDirectoriesCount" && _storageBrowserVM.SelectedDirectoriesCount > 0)
                {
                    this.IsSelectFolderEnabled = true;
                    this.IsGenerateReportEnabled = true;
                    if (_storageBrowserVM.SelectedDirectoriesCount > 1)
                    {
                        this.SelectButtonText = string.Format(Localized.SelectSourcesButtonText, _storageBrowserVM.SelectedDirectoriesCount);
                    }
                    else if (_storageBrowserVM.SelectedDirectoriesCount == 1)
                    {
                        this.IsSelectFolderEnabled = true;
                        this.SelectButtonText = Localized.SelectSourceButtonText;
                    }
                }
                else if (_storageBrowserVM.SelectedDirectoriesCount == 0)
                {
                    this.IsSelectFolderEnabled = false;
                    this.IsGenerateReportEnabled = false;
                    this.SelectButtonText = Localized.SelectSourceButtonText;
                }
            }
            else
            {
                // MultiSelection and MultiFolderSelection follow the count on every event: 0
                // disables both buttons, and any positive count enables both. All other modes
                // enable Select exactly when SelectedFolder is not null.
                if (_viewMode.In(ViewMode.MultiSelection, ViewMode.MultiFolderSelection))
                {
                    if (_storageBrowserVM.SelectedDirectoriesCount > 0)
                    {
                        this.IsSelectFolderEnabled = true;
                        this.IsGenerateReportEnabled = true;
                    }
                    else
                    {
                        this.IsGenerateReportEnabled = false;
                        this.IsSelectFolderEnabled = false;
                    }
                }
                else
                    this.IsSelectFolderEnabled = this.SelectedFolder == null ? false : true;
            }
        }



        public StorageBrowserViewModel StorageBrowserVM
        {
            get
            {
                return _storageBrowserVM;
            }
            set
            {
                _storageBrowserVM = value;
                OnPropertyChanged();
            }
        }
        public List<StorageContainerViewModel> RootList
        {
            get
            {
                return _rootList;
            }
            set
            {
                // A single container collapses the root chooser, and nothing here shows it again.
                // value must not be null, because Count is read first.
                if (value.Count == 1)
                {
                    this.RootListVisibility = Visibility.Collapsed;
                }
                _rootList = value;
                OnPropertyChanged();
            }
        }

        public IStorageContainer SelectedRoot
        {
            get
            {
                return _selectedRoot;
            }
            set
            {
                _selectedRoot = value;
                // Picking another container repoints the inner tree at its index root. value must
                // not be null.
                this.StorageBrowserVM.setIndexRoot(value.IndexRoot);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Changing this later does not load a preview for a file that is already selected. Only
        /// the SelectedFile setter triggers loading.
        /// </summary>
        public bool TextPreview
        {
            get
            {
                return _textPreview;
            }
            set
            {
                _textPreview = value;
                OnPropertyChanged();
            }
        }

        public bool ReportGeneration
        {
            get
            {
                return _reportGeneration;
            }
            set
            {
                _reportGeneration = value;
                OnPropertyChanged();
            }
        }

        public bool ShowInExplorer
        {
            get
            {
                return _showInExplorer;
            }
            set
            {
                _showInExplorer = value;
                OnPropertyChanged();
            }
        }
        public bool IsGenerateReportEnabled
        {
            get
            {
                return _isGenerateReportEnabled;
            }
            set
            {
                _isGenerateReportEnabled = value;
                OnPropertyChanged();
            }
        }
        public string SelectedFolder
        {
            get
            {
                return _selectedFolder;
            }
            set
            {
                _selectedFolder = value;
                OnPropertyChanged();
            }
        }
        public string SelectedFile
        {
            get
            {
                return _selectedFile;
            }
            set
            {
                _selectedFile = value;
                // The preview loads before the change is announced, so bindings to PreviewContent
                // update first. A null value, or the preview being off, leaves PreviewContent as
                // it was.
                if (TextPreview && value != null)
                {
                    LoadPreview();
                }
                OnPropertyChanged();
            }
        }
   
        /// <summary>
        /// Shown only in SingleFolderSelectionFolderCreation, where setViewMode sets it Visible.
        /// </summary>
        public Visibility NewFolderVisibility
        {
            get
            {
                return _fileCheckboxVisibility;
            }
            set
            {
                _fileCheckboxVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility SelectCancelVisibility
        {
            get
            {
                return _selectCancelVisibility;
            }
            set
            {
                _selectCancelVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility SelectedFolderVisibility
        {
            get
            {
                return _selectedFolderVisibility;
            }
            set
            {
                _selectedFolderVisibility = value;
                OnPropertyChanged();
            }
        }
        public Visibility NoSelectionVisibility
        {
            get
            {
                return _noSelectionVisibility;
            }
            set
            {
                _noSelectionVisibility = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Sets the starting buttons and panels per mode. MultiSelection, MultiFolderSelection and MultiSourceSelection
        /// start with Select disabled until the selection handler enables it. An unlisted mode
        /// keeps the field defaults.
        /// </summary>
        private void setViewMode()
        {
            switch (this._viewMode)
            {
                case FenleNex.Win.SharedDependencies.StorageBrowser.Constants.ViewMode.SingleFolderSelection:
                    this.NewFolderVisibility = Visibility.Collapsed;
                    this.SelectCancelVisibility = Visibility.Visible;
                    this.SelectedFolderVisibility = Visibility.Visible;
                    this.NoSelectionVisibility = Visibility.Collapsed;
                    this.IsSelectFolderEnabled = true;
                    this.SelectButtonText = Localized.SelectButtonText;
                    break;

                case FenleNex.Win.SharedDependencies.StorageBrowser.Constants.ViewMode.SingleSelection:
                    this.NewFolderVisibility = Visibility.Collapsed;
                    this.SelectCancelVisibility = Visibility.Visible;
                    this.SelectedFolderVisibility = Visibility.Visible;
                    this.NoSelectionVisibility = Visibility.Collapsed;
                    this.IsSelectFolderEnabled = true;
                    this.SelectButtonText = Localized.SelectButtonText;
                    break;

                case FenleNex.Win.SharedDependencies.StorageBrowser.Constants.ViewMode.SingleFolderSelectionFolderCreation:
                    this.NewFolderVisibility = Visibility.Visible;
                    this.SelectCancelVisibility = Visibility.Visible;
                    this.SelectedFolderVisibility = Visibility.Visible;
                    this.NoSelectionVisibility = Visibility.Collapsed;
                    this.IsSelectFolderEnabled = true;
                    this.SelectButtonText = Localized.SelectButtonText;
                    break;

                // NoSelection swaps the Select/Cancel and path panels for the no-selection panel
                // and disables Select.
                case FenleNex.Win.SharedDependencies.StorageBrowser.Constants.ViewMode.NoSelection:
                    this.NewFolderVisibility = Visibility.Collapsed;
                    this.SelectCancelVisibility = Visibility.Collapsed;
                    this.SelectedFolderVisibility = Visibility.Collapsed;
                    this.NoSelectionVisibility = Visibility.Visible;
                    this.IsSelectFolderEnabled = false;
                    this.SelectButtonText = Localized.SelectButtonText;
                    break;

                case FenleNex.Win.SharedDependencies.StorageBrowser.Constants.ViewMode.MultiSelection:
                case FenleNex.Win.SharedDependencies.StorageBrowser.Constants.ViewMode.MultiFolderSelection:
                    this.NewFolderVisibility = Visibility.Collapsed;
                    this.SelectCancelVisibility = Visibility.Visible;
                    this.SelectedFolderVisibility = Visibility.Collapsed;
                    this.NoSelectionVisibility = Visibility.Collapsed;
                    this.IsSelectFolderEnabled = false;
                    this.SelectButtonText = Localized.SelectButtonText;
                    break;

                // Differs from the other multi modes only in its source-specific button text,
                // which the change handler later formats by count.
                case FenleNex.Win.SharedDependencies.StorageBrowser.Constants.ViewMode.MultiSourceSelection:
                    this.NewFolderVisibility = Visibility.Collapsed;
                    this.SelectCancelVisibility = Visibility.Visible;
                    this.SelectedFolderVisibility = Visibility.Collapsed;
                    this.NoSelectionVisibility = Visibility.Collapsed;
                    this.IsSelectFolderEnabled = false;
                    this.SelectButtonText = Localized.SelectSourceButtonText;
                    break;
            }
        }

        /// <summary>
        /// Runs after setViewMode and overrides it: in any mode but NoSelection, ShowInExplorer
        /// collapses the Select/Cancel and no-selection panels. In NoSelection, ReportGeneration
        /// stays at its default false whatever the flag says.
        /// </summary>
        private void setViewOptions()
        {
            this.TextPreview = _viewOptions.HasFlag(ViewOptions.TextPreview);
            this.ShowInExplorer = _viewOptions.HasFlag(ViewOptions.ShowInExplorer);

            if (_viewMode != ViewMode.NoSelection)
            {
                this.ReportGeneration = _viewOptions.HasFlag(ViewOptions.ReportGeneration);

                if(_viewOptions.HasFlag(ViewOptions.ShowInExplorer))
                {
                    this.SelectCancelVisibility = Visibility.Collapsed;
                    this.NoSelectionVisibility = Visibility.Collapsed;
                }
            }
        }

        private void SetDefaultSelectedFolder()
        {
            // Starts on the first root node of the tree. The ?. guards against a null entry but
            // not an empty list.
            _selectedFolderViewModel = this.StorageBrowserVM.TreeviewRoot[0];
            this.SelectedFolder = _selectedFolderViewModel?.FullPath;
        }

        /// <summary>
        /// Raises no PropertyChanged, so values set after the view has bound are not pushed to it.
        /// </summary>
        public Visibility RootListVisibility { get; set; }

        public bool IsSelectFolderEnabled
        {
            get
            {
                return _isSelectFolderEnabled;
            }
            set
            {
                _isSelectFolderEnabled = value;
                OnPropertyChanged();
            }
        }

        public string SelectButtonText
        {
            get
            {
                return _selectButtonText;
            }
            set
            {
                _selectButtonText = value;
                OnPropertyChanged();
            }
        }

        public string PreviewContent
        {
            get
            {
                return _previewContent;
            }
            set
            {
                _previewContent = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Does nothing until some folder has been selected. Unless the selection is itself a
        /// new-folder entry, new-folder entries are first removed from the whole tree. The saved
        /// reference is then restored in case the change handler reassigned the field during
        /// removal. The new folder is created under the selection.
        /// </summary>
        private void CreateNewFolder()
        {
            if (_selectedFolderViewModel != null)
            {
                StorageBrowserFolderViewModel prevSelFolderViewModel = this._selectedFolderViewModel;
                if (!(_selectedFolderViewModel is StorageBrowserNewFolderViewModel))
                {
                    this.StorageBrowserVM.TreeviewRoot[0].RemoveNewFolders();
                    this._selectedFolderViewModel = prevSelFolderViewModel;
                }
                _selectedFolderViewModel.CreateNewFolder();
            }
        }

        /// <summary>
        /// Only paths ending in ".txt" (an ordinal, case-sensitive match) are read whole into
        /// PreviewContent. Read errors are swallowed, and any other file leaves the previous
        /// content in place.
        /// </summary>
        private void LoadPreview()
        {
            if (SelectedFile.EndsWith(".txt"))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(SelectedFile))
                    {
                        PreviewContent = sr.ReadToEnd();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Passes the dialog's key events on to the inner model unchanged.
        /// </summary>
        public void HandleDialogKeyPress(KeyEventArgs e)
        {
            _storageBrowserVM.HandleKeyPress(e);
        }

        /// <summary>
        /// EventData depends on the mode. It is a path string for the single selection modes,
        /// and the index root otherwise, so the receiver reads the selection itself. A null _action
        /// makes this a no-op.
        /// </summary>
        private void GenerateReportFromSelectedFolders()
        {
            if (_viewMode == ViewMode.SingleFolderSelection)
            {
                //return selected file or folder
                if (_selectedFile != null)
                    _action?.Invoke(new StorageBrowserEventArgs() { EventType = EventType.GenerateReport, EventData = _selectedFile });
                else
                    _action?.Invoke(new StorageBrowserEventArgs() { EventType = EventType.GenerateReport, EventData = this.SelectedFolder });
            }
            else if (_viewMode.In(ViewMode.SingleSelection, ViewMode.SingleFolderSelectionFolderCreation))
            {
                _action?.Invoke(new StorageBrowserEventArgs() { EventType = EventType.GenerateReport, EventData = this.SelectedFolder });
            }
            else
            {
                _action?.Invoke(new StorageBrowserEventArgs() { EventType = EventType.GenerateReport, EventData = _storageBrowserVM.GetIndexRoot() });
            }
        }

        private void ShowPathInExplorer()
        {
            var indexOBJs = _storageBrowserVM.GetIndexRoot().GetSelectedItems().Result;
            var items = indexOBJs.Select(si => si.FullPath);
            // When nothing is selected, the index root's own path is shown instead. For example,
            // two checked folders open with both paths, and none opens the root path.
            if (items == null || items.Count() == 0)
            {
                items = Enumerable.Repeat(_storageBrowserVM.GetIndexRoot().FullPath, 1);
            }
            FileFolderHelper.ShowItemsInNativeFileBrowser(items.ToArray());
        }

        /// <summary>
        /// SingleFolderSelection, SingleSelection and SingleFolderSelectionFolderCreation return
        /// the selected folder path, even when a file is selected. MultiSelection,
        /// MultiSourceSelection and MultiFolderSelection return the index root for the caller to
        /// read the selection from. NoSelection and any other mode return true. The result is
        /// assigned before DialogResult so it is in place when the outcome is set.
        /// </summary>
        private void OKCloseDialog()
        {
            _dialogService.DialogCallbackResult = _viewMode switch
            {
                ViewMode.SingleFolderSelection => _selectedFolder,
                ViewMode.SingleSelection => _selectedFolder,
                ViewMode.SingleFolderSelectionFolderCreation => _selectedFolder,

                ViewMode.MultiSelection => _storageBrowserVM.GetIndexRoot(),
                ViewMode.MultiSourceSelection => _storageBrowserVM.GetIndexRoot(),
                ViewMode.MultiFolderSelection => _storageBrowserVM.GetIndexRoot(),
                ViewMode.NoSelection => true,

                _ => true,
            };
            _dialogService.Dialog.DialogResult = true;
        }
        /// <summary>
        /// Leaves DialogCallbackResult untouched and only sets DialogResult to false. It is public,
        /// so it can be called outside CancelClick.
        /// </summary>
        public void CancelCloseDialog()
        {
            _dialogService.Dialog.DialogResult = false;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
