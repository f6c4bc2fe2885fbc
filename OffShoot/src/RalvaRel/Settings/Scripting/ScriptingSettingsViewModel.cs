/*
 * Drives the scripting settings tab, where each supported event can be linked to a Python script.
 * Events come from EventLogsProvider sorted by name. Each event's script path is read from and
 * written to the "EventScript" setting under that event's own Setting key, and the same setting
 * also holds the "AllowScripting" flag. Browse and Clear act on SelectedEvent. The Clear button is
 * enabled when that event has a script and AllowProOption also holds. The window passed in is the
 * owner of the file and alert dialogs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EventLogging;
using EventLogging.Interfaces;
using HedgeSettings;
using HedgeSettings.Interfaces;
using RalvaRel.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs;
using Utilities.Python;
using Utilities.Browser;

namespace RalvaRel.Settings.Scripting
{
    public class ScriptingSettingsViewModel : SettingsTabBaseViewModel
    {
        /// <summary>
        /// Same instance that PopulateEventsList assigns to EventsList.
        /// </summary>
        ObservableCollection<EventScriptInformation> m_EventScriptInformationCollection;
        EventScriptInformation _selectedEvent;
        /// <summary>
        /// Raw flag; the public getter also requires AllowProOption.
        /// </summary>
        bool _clearButtonEnabled;

        #region Button Clicks
        public ICommand BrowseScriptFileButtonClick { get; set; }
        public ICommand ClearScriptFileClick { get; set; }
        public ICommand ScriptingLearnMoreButtonClick { get; set; }
        public ICommand AllowScriptingButtonClick { get; set; }
        #endregion

        #region constructors

        public ScriptingSettingsViewModel(Window settingsWindow)
        {
            BrowseScriptFileButtonClick = new Microsoft.Toolkit.Mvvm.Input.RelayCommand(BrowseScriptFile);
            ClearScriptFileClick = new Microsoft.Toolkit.Mvvm.Input.RelayCommand(ClearScriptFile);
            ScriptingLearnMoreButtonClick = new Microsoft.Toolkit.Mvvm.Input.RelayCommand(OpenScriptingDocs);
            AllowScriptingButtonClick = new Microsoft.Toolkit.Mvvm.Input.RelayCommand(SetAllowScripting);
            // The value set here is replaced when PopulateEventsList selects the first event,
            // because the SelectedEvent setter recomputes it from that event's script path.
            if (IsProLicence)
            {
                ClearButtonEnabled = true;
            }
            else
            {
                ClearButtonEnabled = false;
            }

            // Stored before PopulateEventsList runs. BrowseScriptFile uses it as the owner of its
            // dialogs.
            SettingWindow = settingsWindow;

            PopulateEventsList();
        }
        #endregion

        #region UI Properties

        /// <summary>
        /// Checked again on every read, not cached.
        /// </summary>
        public bool PythonInstalled
        {
            get
            {
                //Returns true if Python is installed
                return PythonHelper.isPyLauncherInstalled();
            }
        }
        public ObservableCollection<EventScriptInformation> EventsList { get; set; }

        public EventScriptInformation SelectedEvent
        {
            get
            {
                return _selectedEvent;
            }
            set
            {
                _selectedEvent = value;
                // The value may be null, which leaves Clear unavailable. Clear is offered
                // only when the selected event already has a script.
                ClearButtonEnabled = !string.IsNullOrEmpty(SelectedEvent?.ScriptPath);
                OnPropertyChanged("SelectedEvent");
            }
        }

        public static BitmapImage ProIcon { get { return RalvaRel.UIDefines.ProIcon; } }


        #endregion

        private void PopulateEventsList()
        {
            // Sorted by Name, so the list order does not depend on the provider's order.
            IEnumerable<EventScriptInformation> supportedEvents = EventLogsProvider.Instance.GetSupportedEvents().OrderBy(e => e.Name);

            var data = supportedEvents.ToList();

            m_EventScriptInformationCollection = new ObservableCollection<EventScriptInformation>(data);

            // Read once. Each event's Setting value is the key looked up within it.
            ISpecificSetting eventScriptSetting = SettingProvider.Instance.GetSetting("EventScript");

            foreach (EventScriptInformation eventInfo in m_EventScriptInformationCollection)
            {
                string eventScriptValue = eventScriptSetting.GetValue<string>(eventInfo.Setting);
                // Only non-empty stored values replace ScriptPath. An entry cleared by
                // ClearScriptFile, which stores an empty string, leaves the provider's own
                // ScriptPath in place.
                if (!string.IsNullOrEmpty(eventScriptValue))
                {
                    eventInfo.ScriptPath = eventScriptValue;
                }         
            }

            // Assigned without a change notification. This runs inside the constructor, before
            // anything can bind to the object.
            EventsList = m_EventScriptInformationCollection;
            // Null when there are no supported events, in which case the setter disables Clear.
            SelectedEvent = EventsList.FirstOrDefault();
        }


        #region Button Click Functions

        private void BrowseScriptFile()
        {
            string selectedFilePath = string.Empty;

            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = false;
            dialog.Multiselect = false;
            dialog.AllowNonFileSystemItems = false;
            // The filter only guides the dialog; the extension is checked again below.
            dialog.Filters.Add(new CommonFileDialogFilter(Localization.Hedge.SettingsScriptingBrowseScriptFileFilter, "*.py"));

            if (dialog.ShowDialog(SettingWindow) == CommonFileDialogResult.Ok)
            {
                selectedFilePath = dialog.FileName;

                // The comparison is exact and case-sensitive, so a file named run.PY gets the
                // error alert.
                if (System.IO.Path.GetExtension(selectedFilePath) != ".py")
                {
                    // Show error message that only .py files may be selected
                    AlertDialog.ShowDialog(SettingWindow, Localization.Hedge.SettingsScriptingBrowseScriptFileErrorTitle, Localization.Hedge.SettingsScriptingBrowseScriptFileErrorMessage, MessageBoxButton.OK);

                    return;
                }

                // Updates the in-memory event first, then saves the path under that event's key.
                var selectedEvent = SelectedEvent;

                selectedEvent.ScriptPath = selectedFilePath;

                SettingProvider.Instance.GetSetting("EventScript").SetValue(selectedFilePath, selectedEvent.Setting);
            }
        }

        private void ClearScriptFile()
        {
            var selectedEvent = SelectedEvent;
            // Stored as empty rather than removed. PopulateEventsList treats empty as "no script"
            // on the next load.
            selectedEvent.ScriptPath = string.Empty;

            SettingProvider.Instance.GetSetting("EventScript").SetValue(string.Empty, selectedEvent.Setting);
        }

        private void SetAllowScripting()
        {
            // This command only ever turns scripting on. The setter skips the write if scripting
            // is already on.
            AllowScripting = true;
            OnPropertyChanged("SetAllowScripting");
        }
        #endregion

        #region getters setters properties

        public bool AllowScripting
        {
            get
            {
                return SettingProvider.Instance.GetSetting("EventScript").GetValue<bool>("AllowScripting");
            }
            set
            {
                // Writes and notifies only on a real change; setting true while the stored flag is
                // already true does nothing.
                if (value != SettingProvider.Instance.GetSetting("EventScript").GetValue<bool>("AllowScripting"))
                {
                    SettingProvider.Instance.GetSetting("EventScript").SetValue(value, "AllowScripting");
                    OnPropertyChanged("AllowScripting");
                }
            }
        }

        public bool ClearButtonEnabled
        {
            get
            {
                // Both the selection rule and the base class's AllowProOption must hold.
                return _clearButtonEnabled && AllowProOption;
            }
            set
            {
                _clearButtonEnabled = value;
                OnPropertyChanged("ClearButtonEnabled");
            }
        }
        #endregion

        private void OpenScriptingDocs()
        {
            // Opens the scripting documentation in the default browser.
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/docs/scripting-windows");
        }

    }
}
