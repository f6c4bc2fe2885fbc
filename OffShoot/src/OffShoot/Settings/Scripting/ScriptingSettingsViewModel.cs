/*
 * Backs the scripting settings tab: it lists the supported events sorted by name, lets the user
 * attach a Python script file to the selected event or clear it, and stores an allow-scripting
 * flag. The constructor wires the commands and then calls PopulateEventsList, which loads each
 * event's stored script path from SettingProvider and selects the first event. Browse and Clear
 * both act on SelectedEvent. Each updates the in-memory item and saves the path through
 * SettingProvider under the event's Setting key. AllowScripting keeps no copy of its own and reads
 * and writes the setting on every access.
 */
using EventLogging;
using EventLogging.Interfaces;
using Localization;
using Microsoft.WindowsAPICodePack.Dialogs;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.Python;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Scripting
{
    public class ScriptingSettingsViewModel : SettingsTabBaseViewModel
    {
        public ICommand BrowseScriptFileButtonClick { get; set; }
        public ICommand ClearScriptFileClick { get; set; }
        public ICommand ScriptingLearnMoreButtonClick { get; set; }
        public ICommand AllowScriptingButtonClick { get; set; }
        /// <summary>
        /// Evaluated on every read, so each binding query checks for the launcher again rather than
        /// using a cached result.
        /// </summary>
        public bool PythonInstalled
        {
            get
            {
                return PythonHelper.isPyLauncherInstalled();
            }
        }
        public ObservableCollection<EventScriptInformation> EventsList { get; set; }
        private EventScriptInformation _selectedEvent;
        public EventScriptInformation SelectedEvent
        {
            get
            {
                return _selectedEvent;
            }
            set
            {
                _selectedEvent = value;
                // The value may be null, as when the list is empty, which leaves Clear unavailable.
                ClearButtonEnabled = !string.IsNullOrEmpty(SelectedEvent?.ScriptPath);
                OnPropertyChanged(nameof(SelectedEvent));
            }
        }
        public static BitmapImage ProIcon { get; } = UIDefines.ProIcon;
        private ObservableCollection<EventScriptInformation> _eventScriptInformationCollection;

        public ScriptingSettingsViewModel(Window settingsWindow) : base()
        {
            BrowseScriptFileButtonClick = new CommunityToolkit.Mvvm.Input.RelayCommand(BrowseScriptFile);
            ClearScriptFileClick = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearScriptFile);
            ScriptingLearnMoreButtonClick = new CommunityToolkit.Mvvm.Input.RelayCommand(OpenScriptingDocs);
            AllowScriptingButtonClick = new CommunityToolkit.Mvvm.Input.RelayCommand(SetAllowScripting);
            // This starting value does not last: PopulateEventsList sets SelectedEvent, and that
            // setter recomputes ClearButtonEnabled from the first event's script path.
            ClearButtonEnabled = IsProLicence;

            // Used as the owner window for the file dialog and the alert that BrowseScriptFile
            // opens.
            SettingWindow = settingsWindow;
            PopulateEventsList();
        }

        private void PopulateEventsList()
        {
            // Sorting by Name fixes the display order and which event is selected first; for
            // example, events named Copy and Alert list Alert first.
            var events = EventLogsProvider.Instance.GetSupportedEvents().OrderBy(e => e.Name).ToList();
            _eventScriptInformationCollection = new ObservableCollection<EventScriptInformation>(events);

            foreach (var i in _eventScriptInformationCollection)
            {
                // see if user has set a value for the schema path
                string currentScriptPath = SettingProvider.Instance.GetEventScriptPath(i.Setting);

                // An empty or missing stored path leaves the item's own ScriptPath unchanged
                // instead of overwriting it with an empty value.
                if (!string.IsNullOrEmpty(currentScriptPath))
                    i.ScriptPath = currentScriptPath;
            }

            EventsList = _eventScriptInformationCollection;
            // FirstOrDefault gives null when no events are supported, and the SelectedEvent setter
            // accepts that.
            SelectedEvent = EventsList.FirstOrDefault();
        }

        private void BrowseScriptFile()
        {
            var fileToOpen = string.Empty;
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = false;
            dialog.Multiselect = false;
            dialog.AllowNonFileSystemItems = false;
            dialog.Filters.Add(new CommonFileDialogFilter(Localized.SettingsScriptingBrowseScriptFileFilter, "*.py"));
            if (dialog.ShowDialog(SettingWindow) == CommonFileDialogResult.Ok)
            {
                fileToOpen = dialog.FileName;
                // The filter only guides the dialog, so the chosen name is checked again; the
                // comparison is case-sensitive, so a file ending in .PY gets the alert and nothing
                // is saved.
                if (Path.GetExtension(fileToOpen) != ".py")
                {
                    Dialogs.AlertDialog.ShowDialog(SettingWindow, Localized.SettingsScriptingBrowseScriptFileErrorTitle, Localized.SettingsScriptingBrowseScriptFileErrorMessage, MessageBoxButton.OK, null);
                }
                else
                {
                    // The path goes both onto the item shown in the list and into storage under
                    // that event's Setting key.
                    var currentSelectedEvent = SelectedEvent;
                    currentSelectedEvent.ScriptPath = fileToOpen;
                    SettingProvider.Instance.SetEventScriptPath(currentSelectedEvent.Setting, fileToOpen);
                }
            }
        }

        private void ClearScriptFile()
        {
            var currentSelectedEvent = SelectedEvent;
            // An empty path is stored rather than a removal, and PopulateEventsList treats an
            // empty stored path as unset on the next load.
            currentSelectedEvent.ScriptPath = string.Empty;
            SettingProvider.Instance.SetEventScriptPath(currentSelectedEvent.Setting, string.Empty);
        }

        private void SetAllowScripting()
        {
            // This command can only turn scripting on; the only path shown that can store false is
            // the AllowScripting setter.
            AllowScripting = true;
            OnPropertyChanged(nameof(SetAllowScripting));
        }

        public bool AllowScripting
        {
            get { return SettingProvider.Instance.GetValue<bool>("EventScriptAllowScripting"); }
            set
            {
                // Comparing with the stored value first means that an unchanged write neither
                // touches storage nor raises PropertyChanged.
                if (value != SettingProvider.Instance.GetValue<bool>("EventScriptAllowScripting"))
                {
                    SettingProvider.Instance.SetValue("EventScriptAllowScripting", value);
                    OnPropertyChanged("AllowScripting");
                }
            }
        }

        private bool _clearButtonEnabled = false;
        /// <summary>
        /// Controls if scripting can be allowed. Currently returns false if trial as Scripting is a Pro Licence feature
        /// </summary>
        public bool ClearButtonEnabled
        {
            // The stored flag is ANDed with AllowProOption from the base class, so the button
            // stays disabled when that is false, even after a selected event with a script path
            // sets the field true.
            get { return _clearButtonEnabled && AllowProOption; }
            set
            {
                _clearButtonEnabled = value;
                OnPropertyChanged(nameof(ClearButtonEnabled));
            }
        }

        private void OpenScriptingDocs()
        {
            BrowserHelper.OpenInDefaultBrowser(@"https://docs.example/app/offshoot/docs/scripting-windows");
        }
    }
}
