/*
 * Backs the settings window: a WPF window that binds to itself and exposes application settings as
 * properties. Most properties read SettingProvider's keyed store on each access, and write to it
 * only when the value differs, raising PropertyChanged after the write. The organize properties
 * read and write either the selected WorkFlowCopy preset or flat settings keys, depending on
 * WorkFlowProvider.PresetsUsed. The license tab goes through the licence controller, whose last
 * error decides which alert follows an action. Text boxes commit on Enter and revert on Escape.
 * The constructor subscribes to provider events, and the Loaded handler sets the initial language
 * and hash selections before attaching their change handlers.
 */
namespace OffShoot.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    // Inside this namespace "Localization" would otherwise bind to System.Windows.Localization (using System.Windows).
    using Localization = global::Localization;
    using IBusinessLogic.Entities.Filter;
    using IBusinessLogic.Entities.Preset;
    using IBusinessLogic.Entities.Review;
    using IBusinessLogic.Entities.Storage;
    using IBusinessLogic.Entities.WorkFlow;
    using log4net;
    using OffShoot.Adorners;
    using OffShoot.Dialogs;
    using OffShoot.Interface;
    using OffShoot.OrganizeTags;
    using OffShoot.Settings.Cloud;
    using OffShoot.Settings.Cloud.Amove;
    using OffShoot.Settings.Cloud.AWS;
    using OffShoot.Settings.Cloud.BackBlaze;
    using OffShoot.Settings.Cloud.Generic;
    using OffShoot.Settings.Cloud.ObjectMatrix;
    using OffShoot.Settings.Cloud.Seagate;
    using OffShoot.Settings.Cloud.Storj;
    using OffShoot.Settings.Cloud.Symply;
    using OffShoot.Settings.Cloud.Wasabi;
    using OffShoot.Settings.Reporting;
    using OffShoot.Settings.Scripting;
    using OffShoot.Settings.Transfers;
    using OffShootSettings;
    using Resources;
    using Resources.Types;
    using Service;
    using FenleNex.Win.SharedDependencies.LicenseController.License;
    using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
    using FenleNex.Win.SharedDependencies.UpdateController.Types;
    using FenleNex.Win.SharedDependencies.Utilities.Browser;
    using FenleNex.Win.SharedDependencies.Utilities.Collection;
    using FenleNex.Win.SharedDependencies.Utilities.Enums;
    using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
    using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
    using FenleNex.Win.SharedDependencies.Utilities.Formatting;
    using FenleNex.Win.SharedDependencies.Utilities.Hardware;
    using FenleNex.Win.SharedDependencies.Utilities.Http;
    using FenleNex.Win.SharedDependencies.Utilities.Numbers;
    using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;
    using FenleNex.Win.SharedDependencies.Utilities.StringExtensions;
    using FenleNex.Win.SharedDependencies.Utilities.UserInterface;
    using FenleNex.Win.SharedDependencies.Utilities.Validation;
    using WPFLocalizeExtension.Engine;
    using BuyLicense = global::FenleNex.Win.SharedDependencies.LicenseController.License.LicenseController;
    using Page = System.Windows.Controls.Page;
    using UpdateController = global::FenleNex.Win.SharedDependencies.UpdateController;

    /// <summary>
    /// Interaction logic for SettingsDialog.xaml.
    /// </summary>
    public partial class SettingsDialog : Window, INotifyPropertyChanged, ISettingsDialog, IDisposable
    {
        /// <summary>
        /// Logger for the class, written to by the getters that swallow parse errors, by the
        /// language change and by failed tag drops.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Entries of the preset combo: preset names and, when any exist, the separator marker and
        /// the New, Duplicate and Manage entries. PresetSelection_SelectionChanged finds those
        /// three by their position from the end of the list.
        /// </summary>
        private List<string> _presetOptions;
        /// <summary>
        /// Backing field for OrganizeFieldsEnabled; it is recomputed by SetWorkFlow from the
        /// selected preset's SourceReview.
        /// </summary>
        private bool _organizeFieldsEnabled;
        /// <summary>
        /// The selected preset as a WorkFlowCopy, reloaded by SetWorkFlow. In preset mode every
        /// organize property reads and writes this object, and SaveAsPreset_Click copies the flat
        /// settings into it before saving.
        /// </summary>
        private WorkFlowCopy _workFlowCopy;
        /// <summary>
        /// Caret offset in the extensions filter box, saved before the box text is replaced by its
        /// validated form so the caret can be put back afterwards.
        /// </summary>
        private int _extensionsFilterCursorPosition;
        /// <summary>
        /// Whether the caret sat at the end of the extensions filter text before validation; if so
        /// it is moved to the new end, whatever the new length is.
        /// </summary>
        private bool _extensionsFilterCursorAtEnd;
        /// <summary>
        /// Joined tag string last read by the CustomOrganizeTags getter; the setter compares
        /// against it so an unchanged list is not written again.
        /// </summary>
        private string _customOrganizeTags;
        /// <summary>
        /// Tag chips shown on the Organize tab. LoadOrganizeTags clears and refills this same
        /// instance, and it stays the ItemsSource of OrganizeTagsItemsControl.
        /// </summary>
        private ObservableCollection<IOrganizeTag> _organizeTags;
        /// <summary>
        /// Mouse position in window coordinates from the last mouse-down or move over a tag;
        /// OrganizeTag_MouseMove compares the current position against it to decide whether a drag
        /// starts.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// Drag image placed in the Organize tab's adorner layer while a tag is dragged.
        /// GiveFeedback moves it with the cursor and the posted drag action removes it once the
        /// drag ends.
        /// </summary>
        private UserControlAdorner _adorner;

        /// <summary>
        /// Backing fields for the License tab; SetLicenseInformation fills them from the licence
        /// controller after construction and after every license action.
        /// </summary>
        private string _firstName;
        private string _lastName;
        private string _email;
        private string _licenseType;
        private string _userName;
        private string _expirationDate;
        private bool _licenseExpires;
        private int _daysUntilExpired;
        private string _updatesUntil;
        private int _daysWithUpdates;
        private int _daysInTrial;
        private bool _showUpdateLimit;
        /// <summary>
        /// Description text of the current licence process state, refreshed whenever
        /// LimeProcessState changes.
        /// </summary>
        private string _limeProcessStateDescription;
        /// <summary>
        /// Busy state of a licence request, set around activation, deactivation and trial requests
        /// and reset to NONE when each finishes.
        /// </summary>
        private LicenseProcessState _limeProcessState;
        /// <summary>
        /// Cached install path for the Canister integration: null means not looked up yet, an empty
        /// string means no usable file was found.
        /// </summary>
        private string _canisterInstallLocation;
        /// <summary>
        /// Cached install path for the Foolcat integration, with the same null-versus-empty rule as
        /// the Canister cache.
        /// </summary>
        private string _foolcatInstallLocation;
        /// <summary>
        /// Entries of the report location combo as built by PopulateFoolcatReportLocations.
        /// </summary>
        private List<string> _foolcatReportOptions;
        /// <summary>
        /// Caret offset and at-end flag for the Scratch extensions box, used the same way as the
        /// extensions filter pair.
        /// </summary>
        private int _scratchExtensionMatchCursorPosition;
        private bool _scratchExtensionMatchAtEnd;
        /// <summary>
        /// Caret offset and at-end flag for the Iconik extensions box, used the same way as the
        /// extensions filter pair.
        /// </summary>
        private int _iconikExtensionsCursorPosition;
        private bool _iconikExtensionsCursorAtEnd;
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsDialog"/> class.
        /// </summary>
        public SettingsDialog()
        {
            // InitializeComponent must come first, because the following lines use named controls
            // such as HashTypes, PresetSelection and CloudSettingsPanel.
            this.InitializeComponent();
            // Binding to itself lets the XAML bind straight to the properties of this class; each
            // property reports changes through NotifyPropertyChanged.
            this.DataContext = this;

            // The language combo offers every culture merged into the localization dictionary; the
            // stored choice is selected later, in SettingsDialog_Loaded.
            this.AvailableCultures = LocalizeDictionary.Instance.MergedAvailableCultures;

            // Each enum-backed combo lists every value of its enum in declaration order, so the
            // combo items are the enum values themselves.
            this.HashTypes.ItemsSource = Enum.GetValues(typeof(HashTypeEnum));
            this.Setting_AddSourceMode.ItemsSource = Enum.GetValues(typeof(AddSourceMode));
            this.OrganizeFileFilterType.ItemsSource = Enum.GetValues(typeof(FileFilterType));
            this.OrganizeIgnoreFoldersType.ItemsSource = Enum.GetValues(typeof(IgnoreFoldersType));
            // Midnight offsets in whole hours from 0 to 6; choosing 0 makes MidnightOffset delete
            // the stored value instead of writing it.
            this.TimeOffset.ItemsSource = new TimeSpan[] { new TimeSpan(0, 0, 0), new TimeSpan(1, 0, 0), new TimeSpan(2, 0, 0), new TimeSpan(3, 0, 0), new TimeSpan(4, 0, 0), new TimeSpan(5, 0, 0), new TimeSpan(6, 0, 0) };
            // The collection must exist before LoadOrganizeTags runs, because that method clears
            // and refills it.
            this._organizeTags = new ObservableCollection<IOrganizeTag>();
            this.LoadOrganizeTags();
            // License fields are filled once here, so the License tab shows data before any
            // licence action runs.
            this.SetLicenseInformation();

            // The language and hash-type handlers are attached in Loaded, after their initial
            // selection is made, so setting that first selection does not write settings back.
            this.Loaded += this.SettingsDialog_Loaded;
            this.SettingTabs.SelectionChanged += this.SettingTabs_SelectionChanged;
            // The dialog listens to its own notifications so that a change of BetaUpdate recounts
            // the available updates.
            this.PropertyChanged += this.OnPropertyChanged;

            // These subscriptions keep the dialog in step with settings and presets changed
            // elsewhere; Dispose removes the two WorkFlowProvider ones.
            SettingProvider.Instance.PropertyChanged += this.SettingProvider_PropertyChanged;
            WorkFlowProvider.Instance.Presets.CollectionChanged += this.Presets_CollectionChanged;
            WorkFlowProvider.Instance.PropertyChanged += this.WorkFlowProvider_PropertyChanged;

            // The Connect controller raises this once a pincode is available after GetPincode; the
            // handler puts it on screen.
            FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.PincodeChangedEvent += this.PincodeChangedEvent;

            // Each cloud provider panel gets its own view model, and the provider models receive
            // the dialog as a constructor argument. CloudTab_IsVisibleChanged later replaces only
            // the outer panel's model.
            this.CloudSettingsPanel.DataContext = new CloudSettingsViewModel();
            this.CloudSettingsPanel.AWSS3Settings.DataContext = new AWSS3SettingsViewModel(this);
            this.CloudSettingsPanel.AmoveSettings.DataContext = new AmoveSettingsViewModel(this);
            this.CloudSettingsPanel.BackblazeSettings.DataContext = new BackBlazeSettingsViewModel(this);
            this.CloudSettingsPanel.ObjectMatrixSettings.DataContext = new ObjectMatrixSettingsViewModel(this);
            this.CloudSettingsPanel.WasabiSettings.DataContext = new WasabiSettingsViewModel(this);
            this.CloudSettingsPanel.SeagateSettings.DataContext = new SeagateSettingsViewModel(this);
            this.CloudSettingsPanel.StorjSettings.DataContext = new StorjSettingsViewModel(this);
            this.CloudSettingsPanel.SymplySettings.DataContext = new SymplySettingsViewModel(this);
            this.CloudSettingsPanel.GenericS3Settings.DataContext = new GenericS3SettingsViewModel(this);

            // Created here and created again each time the Reporting tab becomes visible.
            this.ReportingSettingsPanel.DataContext = new ReportingSettingsViewModel(this); 

            // Disks tab: the hidden disks, and the connected ones offered for hiding.
            this.HiddenStorageList.ItemsSource = BusinessLogic.Engine.LANRINIAEngineProvider.Instance.HiddenStorage;
            // Items in the add menu come from the engine's connected storage collection; hidden
            // ones are listed from its separate collection.
            this.AddDisksToHiddenListMenu.VisibleStorageMenuItems.ItemsSource = BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ConnectedStorage;

            // SetWorkFlow must run before PopulatePresetOptions, because the PresetOptions setter
            // notifies OrganizeValuesAreDefault, whose getter reads _workFlowCopy when presets are
            // in use.
            this.SetWorkFlow();
            this.PopulatePresetOptions();

            // The report location combo is seeded from the stored path; a null or empty path gives
            // the list without a folder entry.
            this.PopulateFoolcatReportLocations(SettingProvider.Instance.GetValue<string>("FoolcatReportLocation"));
        }
        #region SettingProvider events
        private void SettingProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When the Pro option is withdrawn, the ingest browser (Pro) falls back to Windows
            // Explorer, because that combo entry becomes disabled.
            if (e.PropertyName == nameof(SettingProvider.AllowProOption))
            {
                if (!SettingProvider.Instance.AllowProOption && this.SelectedDiskBrowseMode == (int)DiskBrowseMode.INGEST_BROWSER)
                {
                    this.SelectedDiskBrowseMode = (int)DiskBrowseMode.WINDOWS_EXPLORER;
                }

                // IngestBrowserEnabled reads AllowProOption directly and has no setter, so its
                // notification has to be raised from here.
                this.NotifyPropertyChanged(nameof(this.IngestBrowserEnabled));
            }
        }

        /// <summary>
        /// Keeps the preset combo and the working copy in step when the selected preset is changed
        /// outside this dialog.
        /// </summary>
        private void WorkFlowProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkFlowProvider.SelectedPreset))
            {
                // Setting the combo selection raises PresetSelection_SelectionChanged, which
                // selects the same preset by name again; SetWorkFlow then reloads _workFlowCopy
                // and refreshes all organize fields.
                this.PresetSelection.SelectedItem = WorkFlowProvider.Instance.SelectedPreset.Name;
                this.SetWorkFlow();
            }
        }

        /// <summary>
        /// Receives every property notification this dialog raises, but only a BetaUpdate change
        /// does any work.
        /// </summary>
        private async void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.BetaUpdate))
            {
                // Fetches the version list, then counts the versions newer than the running
                // application version, counting betas only when BetaUpdatesEnabled is set; the
                // count is stored in AvailableUpdatesCount.
                var versions = await UpdateController.UpdateController.Instance.GetVersions();
                SettingProvider.Instance.AvailableUpdatesCount = UpdateController.UpdateController.GetNewVersions(SettingProvider.Instance.ApplicationVersion, versions, SettingProvider.Instance.GetValue<bool>("BetaUpdatesEnabled")).Count;
            }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Every caller in this class passes the name explicitly with nameof, so the
        /// CallerMemberName default is not relied on.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ResetAlertOptOuts_Click(object sender, RoutedEventArgs e)
        {
            // The reset only runs when the Reset button is chosen; the Cancel entry carries no
            // action.
            AlertDialog.Show(
                this,
                Localization.Localized.WarningOnResetSuppressedAlertsTitle,
                Localization.Localized.WarningOnResetSuppressedAlertsDescription,
                new Tuple<string, bool, Action>[]
                {
                    new Tuple<string, bool, Action>(Localization.Localized.AlertCancel, false, null),
                    new Tuple<string, bool, Action>(Localization.Localized.AlertReset, true, delegate() { SettingProvider.Instance.ResetAlertOptOut(); }),
                });
        }

        /// <summary>
        /// The AutoDrop properties map onto store keys named AutoSource. Like the other simple
        /// settings here, the getter reads the store on every access, and the setter writes and
        /// notifies only when the value differs from the stored one.
        /// </summary>
        public bool AutoDropRecentEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("AutoSourceRecentEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("AutoSourceRecentEnabled"))
                {
                    SettingProvider.Instance.SetValue("AutoSourceRecentEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.AutoDropRecentEnabled));
                }
            }
        }

        public bool AutoDropEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("AutoSourceEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("AutoSourceEnabled"))
                {
                    SettingProvider.Instance.SetValue("AutoSourceEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.AutoDropEnabled));
                }
            }
        }

        /// <summary>
        /// Written from the text box on Enter by Setting_autoSourceNames_KeyDown; typed characters
        /// that are forbidden in folder names, apart from wildcards, never reach the box.
        /// </summary>
        public string AutoSourceSearchPattern
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("AutoSourceSearchPattern");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("AutoSourceSearchPattern"))
                {
                    SettingProvider.Instance.SetValue("AutoSourceSearchPattern", value);
                    this.NotifyPropertyChanged(nameof(this.AutoSourceSearchPattern));
                }
            }
        }

        public bool AutoDestinationEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("AutoDestinationEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("AutoDestinationEnabled"))
                {
                    SettingProvider.Instance.SetValue("AutoDestinationEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.AutoDestinationEnabled));
                }
            }
        }

        public bool AutoEjectEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("AutoEjectEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("AutoEjectEnabled"))
                {
                    SettingProvider.Instance.SetValue("AutoEjectEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.AutoEjectEnabled));
                }
            }
        }

        /// <summary>
        /// Bound name and store key differ: this property reads and writes the NotificationEnabled
        /// key.
        /// </summary>
        public bool Notification
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("NotificationEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("NotificationEnabled"))
                {
                    SettingProvider.Instance.SetValue("NotificationEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.Notification));
                }
            }
        }

        /// <summary>
        /// The combo lists every AddSourceMode value, and the selected value is stored directly as
        /// the enum.
        /// </summary>
        public AddSourceMode SelectedAddSourceMode
        {
            get
            {
                return SettingProvider.Instance.GetValue<AddSourceMode>("AddSourceMode");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<AddSourceMode>("AddSourceMode"))
                {
                    SettingProvider.Instance.SetValue("AddSourceMode", value);
                    this.NotifyPropertyChanged(nameof(this.SelectedAddSourceMode));
                }
            }
        }

        /// <summary>
        /// Exposes the DiskBrowseMode enum as its int value. Both getter and setter convert, so the
        /// comparison and the stored value stay in enum form while the binding sees integers.
        /// </summary>
        public int SelectedDiskBrowseMode
        {
            get
            {
                return (int)SettingProvider.Instance.GetValue<DiskBrowseMode>("DiskBrowseMode");
            }

            set
            {
                if (value != (int)SettingProvider.Instance.GetValue<DiskBrowseMode>("DiskBrowseMode"))
                {
                    SettingProvider.Instance.SetValue("DiskBrowseMode", (DiskBrowseMode)value);
                    this.NotifyPropertyChanged(nameof(this.SelectedDiskBrowseMode));
                }
            }
        }

        /// <summary>
        /// Read-only mirror of AllowProOption; its change notification comes from
        /// SettingProvider_PropertyChanged.
        /// </summary>
        public bool IngestBrowserEnabled
        {
            get { return SettingProvider.Instance.AllowProOption; }
        }

        /// <summary>
        /// Unlike its neighbours this setter raises no PropertyChanged, so other bindings to it
        /// refresh only when they read it again.
        /// </summary>
        public bool BatchAddSources
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("BatchAddTransfers");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("BatchAddTransfers"))
                {
                    SettingProvider.Instance.SetValue("BatchAddTransfers", value);
                }
            }
        }

        /// <summary>
        /// A BetaUpdate change takes one of three paths, depending on the requested value and the
        /// running build's release type. Each path that stores the flag also calls
        /// SetupUpdateController so the update controller uses the new setting.
        /// </summary>
        public bool BetaUpdate
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("BetaUpdatesEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("BetaUpdatesEnabled"))
                {
                    // Turning betas on in a release build stores the flag and starts an update
                    // check that offers the download at once.
                    if (value == true && SettingProvider.AppReleaseType == ReleaseTypeEnum.Release)                       
                    {
                        SettingProvider.Instance.SetValue("BetaUpdatesEnabled", value);
                        SettingProvider.Instance.SetupUpdateController(UIDefines.AppIcon);

                        this.DownloadBeta();
                    }
                    else if (value == false && SettingProvider.AppReleaseType == ReleaseTypeEnum.Beta)
                    {
                        if (1 == AlertDialog.ShowCustomDialog(
                            null,
                            Localization.Localized.SettingsBetaDownloadReleaseTitle,
                            Localization.Localized.SettingsBetaDownloadReleaseDescription,
                            new Tuple<string, bool, int>[]
                            {
                                new Tuple<string, bool, int>(Localization.Localized.SettingsBetaDownloadReleaseCancel, false, 0),
                                new Tuple<string, bool, int>(Localization.Localized.SettingsBetaDownloadReleaseOk, true, 1),
                            }))
                        {
                            BrowserHelper.OpenInDefaultBrowser(global::Resources.Constants.OFFSHOOT_INSTALLER);
                            SettingProvider.Instance.SetValue("BetaUpdatesEnabled", value);
                            SettingProvider.Instance.SetupUpdateController(UIDefines.AppIcon);
                        }                        
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("BetaUpdatesEnabled", value);
                        SettingProvider.Instance.SetupUpdateController(UIDefines.AppIcon);
                    }

                    // Raised on every path, including a cancelled one, so a bound check box reads
                    // the stored value again and shows the real state; it also starts the update
                    // recount in OnPropertyChanged.
                    this.NotifyPropertyChanged(nameof(this.BetaUpdate));
                }
            }
        }

        /// <summary>
        /// Asks the update controller whether updates exist and opens its update dialog only when
        /// they do.
        /// </summary>
        private async void DownloadBeta()
        {
            if (await UpdateController.UpdateController.Instance.UpdatesAvailable())
            {
                UpdateController.UpdateController.Instance.OpenUpdateDialog(false);
            }
        }

        /// <summary>
        /// When the stored date falls on today, it is shifted back by the midnight offset; a custom
        /// date is returned as stored. If the stored value carries a time, 01:00 today with a
        /// 2-hour offset gives 23:00 of the day before.
        /// </summary>
        public DateTime CurrentDate
        {
            get
            {
                var date = SettingProvider.Instance.CurrentDate;
                if (date.Date == DateTime.Today)
                {
                    return date.Subtract(SettingProvider.Instance.GetValue<TimeSpan>("DateOffset"));
                }
                else
                {
                    return date;
                }
            }

            set
            {
                // Years of 999 or less are ignored completely: nothing is stored and nothing is
                // notified.
                if (value.Year > 999)
                {
                    // Choosing today deletes the custom date so the date follows the clock again;
                    // DateIsCustom then reads false.
                    if (value.Date == DateTime.Today)
                    {
                        SettingProvider.Instance.DeleteValue("DateCurrent");
                    }
                    else
                    {
                        SettingProvider.Instance.CurrentDate = value;
                    }

                    this.NotifyPropertyChanged(nameof(this.CurrentDate));
                    this.NotifyPropertyChanged(nameof(this.DateIsCustom));
                    // The engine recomputes the added date of its sources whenever the chosen date
                    // changes.
                    BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetSourcesAddedDate();
                }
            }
        }

        /// <summary>
        /// Compares only the day: a stored value of today at any time of day counts as not custom.
        /// </summary>
        public bool DateIsCustom
        {
            get { return DateTime.Today != SettingProvider.Instance.CurrentDate.Date; }
        }

        /// <summary>
        /// Read from the DateOffset key, which the CurrentDate getter subtracts from today's date.
        /// </summary>
        public TimeSpan MidnightOffset
        {
            get
            {
                return SettingProvider.Instance.GetValue<TimeSpan>("DateOffset");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<TimeSpan>("DateOffset"))
                {
                    // The effective day is sampled before and after the change, so the engine
                    // reset runs only when the shown day actually moves. Example at 01:30: going
                    // from 0 to 2 hours moves CurrentDate to yesterday and resets; going from 0 to
                    // 1 hour keeps today and does not.
                    var prevDate = this.CurrentDate.Date;

                    // Only the Hours component is tested, so any offset whose hour part is 0
                    // deletes the key and restores the default.
                    if (value.Hours == 0)
                    {
                        SettingProvider.Instance.DeleteValue("DateOffset");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue<TimeSpan>("DateOffset", value);
                    }

                    var curDate = this.CurrentDate.Date;

                    this.NotifyPropertyChanged(nameof(this.MidnightOffset));
                    this.NotifyPropertyChanged(nameof(this.CurrentDate));

                    if (prevDate != curDate)
                    {
                        BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetSourcesAddedDate();
                    }
                }
            }
        }

        /// <summary>
        /// Enter commits by moving focus out of the picker; Escape first puts CurrentDate back into
        /// the picker, so the typed date is discarded.
        /// </summary>
        private void DatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.DateSelection.SelectedDate = this.CurrentDate;
                this.ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// Filled in the constructor from the localization dictionary's merged cultures.
        /// </summary>
        public ObservableCollection<CultureInfo> AvailableCultures { get; private set; }

        /// <summary>
        /// Attached only after Loaded has selected the stored culture, so the initial selection
        /// does not run this handler.
        /// </summary>
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null && sender is ComboBox)
            {
                var comboBox = (ComboBox)sender;
                if (comboBox.SelectedItem is CultureInfo)
                {
                    var cultureInfo = (CultureInfo)comboBox.SelectedItem;
                    _logger.DebugFormat("Culture changed to: {0}", cultureInfo.DisplayName);
                    // Changing LocalizeDictionary's culture updates the localized bindings at
                    // once. DefaultThreadCurrentUICulture makes threads started later use the same
                    // culture. The culture name, for example "de-DE", is stored as CurrentLanguage
                    // and read back in Loaded.
                    LocalizeDictionary.Instance.Culture = cultureInfo;
                    CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                    SettingProvider.Instance.SetValue("CurrentLanguage", cultureInfo.ToString());
                }
            }
        }

        private void Setting_autoSourceNames_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text containing any character forbidden in folder names, apart from the
            // wildcard characters, is refused before it reaches the box.
            if (e.Text.ContainsAny(StringComparison.InvariantCultureIgnoreCase, CharacterFormatting.ForbiddenFolderCharactersExceptWildCard))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter writes the box text to the setting; Escape copies the stored pattern back into the
        /// box. The other KeyDown handlers in this class follow the same commit-or-revert pattern,
        /// each for its own box and property.
        /// </summary>
        private void Setting_autoSourceNames_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.AutoSourceSearchPattern = this.Setting_AutoSourceNames.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.Setting_AutoSourceNames.Text = this.AutoSourceSearchPattern;
                this.ClearKeyboardFocus();
            }
        }

        private void SetDateNow_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the CurrentDate setter, which deletes the custom date because the value
            // is today.
            this.CurrentDate = DateTime.Today;
        }

        public void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the window itself takes keyboard focus away from whatever control holds
            // it.
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Un-hides the selected storage through the engine, then selects the first remaining
        /// entry, if any, so the next one can be removed straight away.
        /// </summary>
        private async void RemoveHiddenStorageButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.HiddenStorageList.SelectedItem != null)
            {
                BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ShowStorage(this.HiddenStorageList.SelectedItem as IStorage);

                if (this.HiddenStorageList.Items.Count > 0)
                {
                    this.HiddenStorageList.SelectedIndex = 0;
                }
            }
        }


        /// <summary>
        /// Replaced only when the new list differs in content or either side is null, so repeated
        /// PopulatePresetOptions calls with the same presets leave the combo as it is.
        /// </summary>
        public List<string> PresetOptions
        {
            get
            {
                return this._presetOptions;
            }

            set
            {
                if (value == null || this._presetOptions == null || !value.SequenceEqual(this._presetOptions))
                {
                    this._presetOptions = value;
                    // The combo's ItemsSource is set directly, in addition to the change
                    // notification.
                    this.PresetSelection.ItemsSource = this.PresetOptions;
                    this.NotifyPropertyChanged(nameof(this.PresetOptions));
                    // OrganizeValuesAreDefault depends on the preset contents, so it is refreshed
                    // together with the list.
                    this.NotifyPropertyChanged(nameof(this.OrganizeValuesAreDefault));
                }                
            }
        }

        public bool OrganizeValuesAreDefault
        {
            get
            {
                // Default means no filter wildcards, no label, rename or folder pattern, and
                // IgnoreFoldersType OFF. The file filter type and the counter are not part of this
                // check.
                return string.IsNullOrEmpty(this.ExtensionsFilter) &&
                       string.IsNullOrEmpty(this.RenamePattern) &&
                       string.IsNullOrEmpty(this.FolderFormat) &&
                       string.IsNullOrEmpty(this.LabelPattern) &&
                       this.IgnoreFoldersType == IgnoreFoldersType.OFF;
            }
        }

        /// <summary>
        /// False when the selected preset's SourceReview is set to always show; only SetWorkFlow
        /// and this setter change it.
        /// </summary>
        public bool OrganizeFieldsEnabled
        {
            get
            {
                return this._organizeFieldsEnabled;
            }

            set
            {
                if (value != this._organizeFieldsEnabled)
                {
                    this._organizeFieldsEnabled = value;
                    this.NotifyPropertyChanged(nameof(this.OrganizeFieldsEnabled));
                }
            }
        }

        /// <summary>
        /// Filter type and extension wildcards share one rule set: the preset's FilterRules in
        /// preset mode, otherwise the JSON in the FilterRules key. Each of the two setters
        /// therefore rebuilds the rules from its own new value plus the other property's current
        /// value.
        /// </summary>
        public FileFilterType FileFilterType
        {
            get
            {
                // Stored rules that can't be read fall back to NoFileFilter. The error is
                // logged rather than thrown into the binding.
                try
                {
                    return WorkFlowProvider.Instance.PresetsUsed ?
                        this._workFlowCopy.FileFilterType :
                        FilterRuleHelper.ToFileFilterType(FilterRuleHelper.JsonToFilterRules(SettingProvider.Instance.GetValue<string>("FilterRules")));
                }
                catch (Exception e)
                {
                    _logger.Error("Exception getting FileFilterType: " + e.Message);
                    return FileFilterType.NoFileFilter;
                }
            }

            set
            {
                // In preset mode the change is saved into the selected preset; otherwise the flat
                // key is written, and SavePreset(null) clears the preset selection.
                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != this._workFlowCopy.FileFilterType)
                    {
                        this._workFlowCopy.FileFilterType = value;
                        // The current wildcard text is kept and rebuilt under the new filter type.
                        this._workFlowCopy.FilterRules = FilterRuleHelper.ToFilterRulesFileNameWildCard(this.ExtensionsFilter, value);
                        this.SavePreset(this._workFlowCopy);
                        this.NotifyPropertyChanged(nameof(this.FileFilterType));
                    }
                }
                else if (value != this.FileFilterType)
                {
                    SettingProvider.Instance.SetValue("FilterRules", FilterRuleHelper.FilterRulesToJson(FilterRuleHelper.ToFilterRulesFileNameWildCard(this.ExtensionsFilter, value)));
                    this.SavePreset(null);
                    this.NotifyPropertyChanged(nameof(this.FileFilterType));
                }
            }
        }

        /// <summary>
        /// Wildcard text derived from the same rule set; stored JSON that can't be read is logged
        /// and shown as an empty string.
        /// </summary>
        public string ExtensionsFilter
        {
            get
            {
                try
                {
                    return WorkFlowProvider.Instance.PresetsUsed ?
                        FilterRuleHelper.ToWildCardsString(this._workFlowCopy.FilterRules) :
                        FilterRuleHelper.ToWildCardsString(FilterRuleHelper.JsonToFilterRules(SettingProvider.Instance.GetValue<string>("FilterRules")));
                }
                catch (Exception e)
                {
                    _logger.Error("Exception getting ExtensionsFilter: " + e.Message);
                    return string.Empty;
                }
            }

            set
            {
                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    // Text that already equals the string form of the current rules is not saved
                    // again.
                    if (value != FilterRuleHelper.ToWildCardsString(this._workFlowCopy.FilterRules))
                    {
                        this._workFlowCopy.FilterRules = FilterRuleHelper.ToFilterRulesFileNameWildCard(value, this.FileFilterType);
                        this.SavePreset(this._workFlowCopy);
                        this.NotifyPropertyChanged(nameof(this.ExtensionsFilter));
                    }
                }
                else if (value != this.ExtensionsFilter)
                {
                    SettingProvider.Instance.SetValue("FilterRules", FilterRuleHelper.FilterRulesToJson(FilterRuleHelper.ToFilterRulesFileNameWildCard(value, this.FileFilterType)));
                    this.SavePreset(null);
                    this.NotifyPropertyChanged(nameof(this.ExtensionsFilter));
                    this.NotifyPropertyChanged(nameof(this.OrganizeValuesAreDefault));
                }
            }
        }

        /// <summary>
        /// Reads the preset's value in preset mode, otherwise the IgnoreFolders key.
        /// </summary>
        public IgnoreFoldersType IgnoreFoldersType
        {
            get
            {
                return WorkFlowProvider.Instance.PresetsUsed ?
                    this._workFlowCopy.IgnoreFoldersType :
                     SettingProvider.Instance.GetValue<IgnoreFoldersType>("IgnoreFolders");
            }

            set
            {
                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != this._workFlowCopy.IgnoreFoldersType)
                    {
                        this._workFlowCopy.IgnoreFoldersType = value;
                        this.SavePreset(this._workFlowCopy);
                        this.NotifyPropertyChanged(nameof(this.IgnoreFoldersType));
                    }
                }
                else if (value != SettingProvider.Instance.GetValue<IgnoreFoldersType>("IgnoreFolders"))
                {
                    SettingProvider.Instance.SetValue("IgnoreFolders", value);
                    this.SavePreset(null);
                    this.NotifyPropertyChanged(nameof(this.IgnoreFoldersType));
                    this.NotifyPropertyChanged(nameof(this.OrganizeValuesAreDefault));
                }
            }
        }

        public string RenamePattern
        {
            get
            {
                // Reads the preset's pattern in preset mode, otherwise the RenamePattern key.
                return WorkFlowProvider.Instance.PresetsUsed ?
                    this._workFlowCopy.RenamePattern :
                    SettingProvider.Instance.GetValue<string>("RenamePattern");
            }

            set
            {
                // Forbidden file-name characters are stripped first and CleanupPattern then
                // normalizes the text, so the stored value can differ from what was typed.
                value = WorkFlowHelper.CleanupPattern(CharacterFormatting.RemoveForbiddenFileCharacters(value, true));

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != this._workFlowCopy.RenamePattern)
                    {
                        this._workFlowCopy.RenamePattern = value;
                        // A pattern that is only the file-name variable is turned into an empty
                        // pattern through a recursive set, which saves and notifies again and
                        // keeps OrganizeValuesAreDefault true for it.
                        if (this.RenamePattern.Equals(SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.RenamePattern = string.Empty;
                        }

                        this.SavePreset(this._workFlowCopy);
                        this.NotifyPropertyChanged(nameof(this.RenamePattern));
                    }
                }
                else if (value != SettingProvider.Instance.GetValue<string>("RenamePattern"))
                {
                    SettingProvider.Instance.SetValue("RenamePattern", value);
                    // Same recursive reset to empty as in the preset branch, applied after the
                    // flat key has been written.
                    if (this.RenamePattern.Equals(SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.RenamePattern = string.Empty;
                    }

                    this.SavePreset(null);
                    this.NotifyPropertyChanged(nameof(this.RenamePattern));
                    this.NotifyPropertyChanged(nameof(this.OrganizeValuesAreDefault));
                }
            }
        }

        /// <summary>
        /// Same shape as RenamePattern, but with folder-name character rules, and the source-name
        /// variable is the pattern that becomes empty.
        /// </summary>
        public string FolderFormat
        {
            get
            {
                return WorkFlowProvider.Instance.PresetsUsed ?
                    this._workFlowCopy.FolderFormat :
                    SettingProvider.Instance.GetValue<string>("FolderFormatPattern");
            }

            set
            {
                value = WorkFlowHelper.CleanupPattern(CharacterFormatting.RemoveForbiddenFolderCharacters(value, true));

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != this._workFlowCopy.FolderFormat)
                    {
                        this._workFlowCopy.FolderFormat = value;
                        if (this.FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.FolderFormat = string.Empty;
                        }

                        this.SavePreset(this._workFlowCopy);
                        this.NotifyPropertyChanged(nameof(this.FolderFormat));
                    }
                }
                else if (value != SettingProvider.Instance.GetValue<string>("FolderFormatPattern"))
                {
                    SettingProvider.Instance.SetValue("FolderFormatPattern", value);
                    if (this.FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.FolderFormat = string.Empty;
                    }

                    this.SavePreset(null);
                    this.NotifyPropertyChanged(nameof(this.FolderFormat));
                    this.NotifyPropertyChanged(nameof(this.OrganizeValuesAreDefault));
                }
            }
        }

        /// <summary>
        /// Reads the preset's counter in preset mode, otherwise the FolderFormatIncrementer key.
        /// </summary>
        public string Incrementer
        {
            get
            {
                return WorkFlowProvider.Instance.PresetsUsed ?
                    this._workFlowCopy.Incrementer :
                    SettingProvider.Instance.GetValue<string>("FolderFormatIncrementer");
            }

            set
            {
                // The counter text is normalized before storing. Empty or zero becomes 1, padded
                // to at least three digits or to the current counter's length. A positive number
                // is left-padded to three digits, and non-numeric text keeps the current value.
                // Examples: "" with current "0007" gives "0001", "5" gives "005", "1234" stays
                // "1234".
                if (string.IsNullOrEmpty(value))
                {
                    int v = 1;
                    value = v.ToString("D" + Math.Max(3, this.Incrementer.Length));
                }
                else if (NumbersHelper.IsNumeric(value))
                {
                    if (Convert.ToInt64(value) == 0)
                    {
                        int v = 1;
                        value = v.ToString("D" + Math.Max(3, this.Incrementer.Length));
                    }
                    else
                    {
                        value = value.PadLeft(3, '0');
                    }
                }
                else
                {
                    value = this.Incrementer;
                }

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != this._workFlowCopy.Incrementer)
                    {
                        this._workFlowCopy.Incrementer = value;

                        // When the preset has a source review, its source-counter field receives
                        // the same value, so both stay in step.
                        this._workFlowCopy.SourceReview?.Fields.FirstOrDefault(rvField => rvField.Variable == SettingProvider.Instance.VAR_SOURCECOUNTER)?.SetValue(value);

                        this.SavePreset(this._workFlowCopy);
                    }
                }
                else if (value != SettingProvider.Instance.GetValue<string>("FolderFormatIncrementer"))
                {
                    SettingProvider.Instance.SetValue("FolderFormatIncrementer", value);
                    this.SavePreset(null);
                }

                // Notifies even when nothing changed, so a box holding refused text reads the
                // stored counter again.
                this.NotifyPropertyChanged(nameof(this.Incrementer));
            }
        }

        public string LabelPattern
        {
            get
            {
                return WorkFlowProvider.Instance.PresetsUsed ?
                    this._workFlowCopy.LabelPattern :
                    SettingProvider.Instance.GetValue<string>("LabelPattern");
            }

            set
            {
                // Only CleanupPattern is applied here; unlike the rename and folder patterns, no
                // characters are stripped.
                value = WorkFlowHelper.CleanupPattern(value);

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != this._workFlowCopy.LabelPattern)
                    {
                        this._workFlowCopy.LabelPattern = value;
                        this.SavePreset(this._workFlowCopy);
                        this.NotifyPropertyChanged(nameof(this.LabelPattern));
                    }
                }
                else if (value != SettingProvider.Instance.GetValue<string>("LabelPattern"))
                {
                    SettingProvider.Instance.SetValue("LabelPattern", value);
                    this.SavePreset(null);
                    this.NotifyPropertyChanged(nameof(this.LabelPattern));
                    this.NotifyPropertyChanged(nameof(this.OrganizeValuesAreDefault));
                }
            }
        }

        /// <summary>
        /// Any add, removal or reset in the presets collection rebuilds the combo.
        /// </summary>
        private void Presets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.PopulatePresetOptions();
        }

        /// <summary>
        /// Lists the preset names and, when there are any, appends the separator marker and the
        /// three action entries; it then selects the current preset or the first entry. With
        /// presets "A" and "B" the list is: A, B, separator, New, Duplicate, Manage.
        /// </summary>
        public void PopulatePresetOptions()
        {
            var presetOptions = new List<string>();
            presetOptions.AddRange(WorkFlowProvider.Instance.Presets.Select(wfc => wfc.Name));
            // With no presets the list stays empty and only the working copy is reloaded.
            if (presetOptions.Count == 0)
            {
                this.SetWorkFlow();
            }
            else
            {
                presetOptions.Add("ALVATRO-Separator");
                presetOptions.Add(Localization.Localized.SettingsOrganizeNewPreset);
                presetOptions.Add(Localization.Localized.SettingsOrganizeDuplicatePreset);
                presetOptions.Add(Localization.Localized.SettingsOrganizeManagePresets);
            }

            this.PresetOptions = presetOptions;

            var selectedPresetName = WorkFlowProvider.Instance.SelectedPreset.Name;
            if (this.PresetOptions.Contains(selectedPresetName))
            {
                this.PresetSelection.SelectedItem = selectedPresetName;
            }
            else
            {
                this.PresetSelection.SelectedIndex = 0;
            }

            // The handler is called directly, because assigning the same selection raises no
            // SelectionChanged, yet the selected preset must still be applied.
            this.PresetSelection_SelectionChanged(this.PresetSelection, null);
        }

        /// <summary>
        /// The last three entries are actions and are found by their position from the end. With 6
        /// items, index 3 is New, 4 is Duplicate and 5 is Manage; any other index selects the
        /// preset with that entry's text.
        /// </summary>
        private void PresetSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.PresetSelection.Items.Count > 0)
            {
                if (this.PresetSelection.SelectedIndex == this.PresetSelection.Items.Count - 3)
                {
                    // New starts from the first default WorkFlowCopy and asks for a name; on
                    // cancel the combo returns to the name stored as
                    // SessionVariableSelectedPreset.
                    var newWorkFlowName = this.SavePreset(
                        WorkFlowProvider.GetDefaultWorkFlows().First(wf => wf is WorkFlowCopy) as WorkFlowCopy,
                        true);
                    this.PresetSelection.SelectedItem = !string.IsNullOrEmpty(newWorkFlowName) ? newWorkFlowName : SettingProvider.Instance.GetValue<string>("SessionVariableSelectedPreset");
                }
                else if (this.PresetSelection.SelectedIndex == this.PresetSelection.Items.Count - 2)
                {
                    // Duplicate deep-copies the working preset so the original is not altered,
                    // appends the localized copy suffix to suggest a name, and then asks for the
                    // name.
                    var copyOfWorkFlow = this._workFlowCopy.DeepCopy();
                    copyOfWorkFlow.Name += Localization.Localized.SettingsOrganizePresetCopy;
                    var newWorkFlowName = this.SavePreset(copyOfWorkFlow, true);
                    this.PresetSelection.SelectedItem = !string.IsNullOrEmpty(newWorkFlowName) ? newWorkFlowName : SettingProvider.Instance.GetValue<string>("SessionVariableSelectedPreset");
                }
                else if (this.PresetSelection.SelectedIndex == this.PresetSelection.Items.Count - 1)
                {
                    // Manage opens the presets folder in the system file browser and then puts the
                    // previous selection back.
                    FileFolderHelper.ShowItemsInNativeFileBrowser(new string[] { SettingProvider.Instance.GetValue<string>("PresetsLocation") });
                    this.PresetSelection.SelectedItem = SettingProvider.Instance.GetValue<string>("SessionVariableSelectedPreset");
                }
                else
                {
                    if (this.PresetSelection.SelectedItem != null)
                    {
                        WorkFlowProvider.Instance.SelectPreset(this.PresetSelection.SelectedItem.ToString());
                    }
                }
            }
        }

        private void SetWorkFlow()
        {
            // Reloads the working preset and raises change for every organize property, so all
            // bound fields read from it again.
            this._workFlowCopy = WorkFlowProvider.Instance.SelectedPreset as WorkFlowCopy;
            this.OrganizeFieldsEnabled = this._workFlowCopy.SourceReview == null || !this._workFlowCopy.SourceReview.AlwaysShow;

            this.NotifyPropertyChanged(nameof(this.FileFilterType));
            this.NotifyPropertyChanged(nameof(this.ExtensionsFilter));
            this.NotifyPropertyChanged(nameof(this.IgnoreFoldersType));
            this.NotifyPropertyChanged(nameof(this.LabelPattern));
            this.NotifyPropertyChanged(nameof(this.RenamePattern));
            this.NotifyPropertyChanged(nameof(this.FolderFormat));
            this.NotifyPropertyChanged(nameof(this.Incrementer));
        }

        /// <summary>
        /// Saving as a preset in flat mode first copies every flat organize value into the working
        /// preset, so the new preset matches what the tab shows.
        /// </summary>
        private void SaveAsPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!WorkFlowProvider.Instance.PresetsUsed)
            {
                this._workFlowCopy.FilterRules = FilterRuleHelper.ToFilterRulesFileNameWildCard(this.ExtensionsFilter, this.FileFilterType);
                this._workFlowCopy.IgnoreFoldersType = this.IgnoreFoldersType;
                this._workFlowCopy.RenamePattern = this.RenamePattern;
                this._workFlowCopy.FolderFormat = this.FolderFormat;
                this._workFlowCopy.Incrementer = this.Incrementer;
                this._workFlowCopy.LabelPattern = this.LabelPattern;
            }

            // Once the preset is saved under a name, the flat organize keys are deleted, so these
            // values then live only in the preset.
            if (!string.IsNullOrEmpty(this.SavePreset(this._workFlowCopy, true)))
            {
                SettingProvider.Instance.DeleteValue("FilterRules");
                SettingProvider.Instance.DeleteValue("RenamePattern");
                SettingProvider.Instance.DeleteValue("FolderFormatPattern");
                SettingProvider.Instance.DeleteValue("FolderFormatIncrementer");
                SettingProvider.Instance.DeleteValue("IgnoreFolders");
                SettingProvider.Instance.DeleteValue("LabelPattern");
            }
        }

        /// <summary>
        /// Returns the saved preset name, or null when the user cancels the name prompt or when
        /// called with null. A null argument means flat settings are in use, so the preset
        /// selection is cleared instead of saving.
        /// </summary>
        private string SavePreset(WorkFlowCopy workFlowCopy, bool newPreset = false)
        {
            if (workFlowCopy != null)
            {
                if (newPreset)
                {
                    var existingPresetNames = WorkFlowProvider.Instance.Presets.Select(op => op.Name).ToList();
                    // The validation rule for the name prompt is built from the names of all
                    // existing presets.
                    var presetNameValidationRule = new PresetNameValidationRule(existingPresetNames);

                    // The prompt suggests the preset's current name and filters input through
                    // RemoveForbiddenFileCharacters with false.
                    var newPresetName = InputDialog.ShowDialog(
                        this,
                        Localization.Localized.SettingsOrganizeSavePreset,
                        string.Empty,
                        Localization.Localized.AlertSave,
                        Localization.Localized.AlertCancel,
                        presetNameValidationRule,
                        Localization.Localized.PresetNameValidationDescription,
                        workFlowCopy.Name,
                        Localization.Localized.CueBannerName,
                        name => name.RemoveForbiddenFileCharacters(false));

                    if (!string.IsNullOrEmpty(newPresetName))
                    {
                        // Surrounding spaces are trimmed before saving, so " Day 1 " is saved as
                        // "Day 1".
                        workFlowCopy.Name = newPresetName.Trim();

                        WorkFlowProvider.Instance.SaveWorkFlow(
                            workFlowCopy,
                            true);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // Existing presets are saved in place, with the same second argument as new
                    // ones.
                    WorkFlowProvider.Instance.SaveWorkFlow(
                        workFlowCopy,
                        true);
                }
            }
            else
            {
                WorkFlowProvider.Instance.SelectPreset(null);
                return null;
            }

            return workFlowCopy.Name;
        }

        /// <summary>
        /// Commit-or-revert for the extensions filter; the committed text goes through the
        /// ExtensionsFilter setter, which rebuilds the filter rules.
        /// </summary>
        private void Setting_ExtensionsFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ExtensionsFilter = this.Setting_ExtensionsFilter.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.Setting_ExtensionsFilter.Text = this.ExtensionsFilter;
                this.ClearKeyboardFocus();
            }
        }

        private void Setting_ExtensionsFilter_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key except Enter revalidates the text and restores the caret. With the caret
            // at 2 in an 8-character text it returns to 2; with the caret at the end it moves to
            // the new end.
            if (e.Key != Key.Enter)
            {
                this._extensionsFilterCursorPosition = this.Setting_ExtensionsFilter.SelectionStart;
                this._extensionsFilterCursorAtEnd = this._extensionsFilterCursorPosition == this.Setting_ExtensionsFilter.Text.Length;
                this.Setting_ExtensionsFilter.Text = FilterRuleHelper.ValidateFileNameWithWildCardString(this.Setting_ExtensionsFilter.Text);
                if (this._extensionsFilterCursorAtEnd)
                {
                    this.Setting_ExtensionsFilter.SelectionStart = this.Setting_ExtensionsFilter.Text.Length;
                }
                else
                {
                    this.Setting_ExtensionsFilter.SelectionStart = this._extensionsFilterCursorPosition;
                }
            }
        }
        
        private void Setting_RenamePattern_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text containing forbidden file-name characters is refused before it reaches
            // the box.
            if (e.Text.ContainsAny(StringComparison.InvariantCultureIgnoreCase, CharacterFormatting.ForbiddenFileCharacters))
            {
                e.Handled = true;
            }
        }
        
        private void Setting_Incrementer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is refused at key level, in addition to the numeric check on typed text.
            e.Handled = e.Key == Key.Space;
        }

        private void Setting_Incrementer_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only numeric text passes, so the box holds digits unless text is set from code.
            e.Handled = !NumbersHelper.IsNumeric(e.Text);
        }

        private void Setting_Incrementer_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The setter normalizes the text, for example "7" becomes "007", and notifies, so
                // the box shows the normalized form.
                this.Incrementer = this.Setting_Incrementer.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.Setting_Incrementer.Text = this.Incrementer;
                this.ClearKeyboardFocus();
            }
        }

        private void ResetIncrementer_Click(object sender, RoutedEventArgs e)
        {
            int v = 1;
            // Resets to 1, padded to three digits or to the current counter's length, so "0042"
            // becomes "0001".
            this.Incrementer = v.ToString("D" + Math.Max(3, this.Incrementer?.Length ?? 3));
        }

        private void GeneralSettingsLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The tab switch is posted to the dispatcher, so it runs after the current mouse event
            // has finished.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => { GeneralTab.IsSelected = true; }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Custom tags are stored as one string joined by '|'; for example "{Cam}|{Roll}" reads as
        /// two tags, and an empty value gives an empty list.
        /// </summary>
        public List<string> CustomOrganizeTags
        {
            get
            {
                // The getter also refreshes the cached string that the setter compares against.
                this._customOrganizeTags = SettingProvider.Instance.GetValue<string>("CustomOrganizeElements");
                if (!string.IsNullOrEmpty(this._customOrganizeTags))
                {
                    return this._customOrganizeTags.Split('|').ToList();
                }
                
                return new List<string>();                
            }

            set
            {
                var tagsString = string.Join("|", value.ToArray());
                if (tagsString != this._customOrganizeTags)
                {
                    SettingProvider.Instance.SetValue("CustomOrganizeElements", tagsString);
                    this.NotifyPropertyChanged(nameof(this.CustomOrganizeTags));
                }                
            }
        }
        
        /// <summary>
        /// Rebuilds the chips: the fixed variables first, in a fixed order, then the custom tags
        /// read from settings.
        /// </summary>
        private void LoadOrganizeTags()
        {
            this._organizeTags.Clear();
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_SOURCENAME));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_SOURCECOUNTER));
            // Customizable chips carry a menu of variants: YY or YYYY for the year tags, and
            // widths from 1 to 000001 for the file counter.
            this._organizeTags.Add(new DefaultCustomizableOrganizeTag(SettingProvider.Instance.VAR_YEAR4, new List<CustomMenuItem> { new CustomMenuItem("YY", "YY"), new CustomMenuItem("YYYY", "YYYY") }));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_MONTH));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_DAY));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_HOUR));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_MINUTE));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_SECOND));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILENAME));
            this._organizeTags.Add(new DefaultCustomizableOrganizeTag(
                SettingProvider.Instance.VAR_FILECOUNTER,
                new List<CustomMenuItem>
                {
                    new CustomMenuItem("1", "1"),
                    new CustomMenuItem("01", "01"),
                    new CustomMenuItem("001", "001"),
                    new CustomMenuItem("0001", "0001"),
                    new CustomMenuItem("00001", "00001"),
                    new CustomMenuItem("000001", "000001"),
                }));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_EXTENSION));
            this._organizeTags.Add(new DefaultCustomizableOrganizeTag(
                SettingProvider.Instance.VAR_FILE_YEAR4,
                new List<CustomMenuItem> { new CustomMenuItem("YY", "YY"), new CustomMenuItem("YYYY", "YYYY") }));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_MONTH));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_DAY));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_HOUR));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_MINUTE));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_SECOND));
            this._organizeTags.Add(new DefaultCustomizableOrganizeTag(
                SettingProvider.Instance.VAR_CONTENT_YEAR4,
                new List<CustomMenuItem> { new CustomMenuItem("YY", "YY"), new CustomMenuItem("YYYY", "YYYY") }));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_CONTENT_MONTH));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_CONTENT_DAY));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_CONTENT_HOUR));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_CONTENT_MINUTE));
            this._organizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_CONTENT_SECOND));
            foreach (var customOrganizeTag in this.CustomOrganizeTags)
            {
                this._organizeTags.Add(new CustomOrganizeTag(customOrganizeTag));
            }

            // Reassigns the same collection instance as ItemsSource, so the items control shows
            // the rebuilt chips.
            this.OrganizeTagsItemsControl.ItemsSource = this._organizeTags;
        }

        private void AddOrganizeTag_Click(object sender, RoutedEventArgs e)
        {
            // The input filter strips braces, and the result is wrapped in exactly one pair, so
            // typing "{Reel}" or "Reel" both add "{Reel}".
            var result = InputDialog.ShowDialog(
                this,
                Localization.Localized.SettingsOrganizeTagCreationTitle,
                string.Empty,
                Localization.Localized.AlertCreate,
                Localization.Localized.AlertCancel,
                null,
                null,
                null,
                null,
                element => element.Replace("{", string.Empty).Replace("}", string.Empty));

            if (!string.IsNullOrEmpty(result))
            {
                this.CustomOrganizeTags = this.CustomOrganizeTags.Concat(new string[] { "{" + result + "}" }).ToList();
                // The chips are rebuilt from the stored list, and the view scrolls to the end,
                // where the new tag appears.
                this.LoadOrganizeTags();
                this.TagScrollViewer.ScrollToEnd();
            }
        }

        private void OrganizeTag_DeletionEvent(object sender, CustomOrganizeTag organizeTag)
        {
            // Removes every stored tag equal to the deleted tag's variable, then rebuilds the
            // chips.
            this.CustomOrganizeTags = this.CustomOrganizeTags.Where((tag) => tag != organizeTag.Variable).ToList();
            this.LoadOrganizeTags();
        }

        private void OrganizeTag_MouseMove(object sender, MouseEventArgs e)
        {
            // The tag's variable text is put into a DataObject under the "OrganizeElement" format,
            // which the pattern boxes read in DropAllowed and DropOrganizeTagInPattern.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var uc = sender as ucOrganizeTag;
                DataObject data = new DataObject();
                data.SetData("OrganizeElement", (((FrameworkElement)uc).DataContext as IOrganizeTag).Variable);
                var fe = sender as UIElement;

                Point currentPosition = e.GetPosition(this);

                Vector diff = this._startPoint - currentPosition;
                // Any nonzero movement since the last recorded point starts the drag; no larger
                // distance is required.
                if (Math.Abs(diff.X) > 0 || Math.Abs(diff.Y) > 0)
                {
                    // The adorner is created at the cursor's offset inside the tag and added to
                    // the Organize tab's adorner layer.
                    this._adorner = new UserControlAdorner(uc, e.GetPosition(uc), 0.9);
                    AdornerLayer.GetAdornerLayer(this.OrganizeTab).Add(this._adorner);

                    // DoDragDrop blocks until the drag ends, so it is posted to the dispatcher,
                    // and the adorner removal follows it in the same action.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            DragDrop.DoDragDrop(fe, data, DragDropEffects.Copy);
                        }
                        catch (COMException)
                        {
                            // Ignore COMException when dropping
                        }

                        AdornerLayer.GetAdornerLayer(this.OrganizeTab).Remove(this._adorner);
                    }), DispatcherPriority.Normal);
                }

                // Recording the position on every move means later moves are measured from the
                // last one, not from the mouse-down.
                this._startPoint = currentPosition;
            }
        }

        private void OrganizeTag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this._startPoint = e.GetPosition(this);
        }

        private void OrganizeTag_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // While a drag adorner exists, moves it to the cursor converted into tag coordinates.
            // The conversion is skipped when the tag has no presentation source, which
            // PointFromScreen needs.
            if (this._adorner != null)
            {
                var uc = sender as ucOrganizeTag;
                var src = PresentationSource.FromVisual(uc);

                if (src != null)
                {
                    Point position = uc.PointFromScreen(MousePosition.GetMousePosition());
                    this._adorner.SetPosition(position);
                }

                // Set whenever an adorner exists, even when its position could not be updated.
                e.Handled = true;
            }
        }

        private void Setting_LabelPattern_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Drag enter and drag over both run the same check for the label pattern box.
            DropAllowed(e, this.IsOrganizeTagAllowedInLabelPattern);
        }

        private void Setting_LabelPattern_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropAllowed(e, this.IsOrganizeTagAllowedInLabelPattern);
        }

        private void Setting_LabelPattern_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Leaving the box puts back the arrow cursor, which DropAllowed may have replaced with
            // the no-drop cursor.
            Mouse.SetCursor(Cursors.Arrow);
        }

        private void Setting_RenamePattern_PreviewDragEnter(object sender, DragEventArgs e)
        {
            DropAllowed(e, this.IsOrganizeTagAllowedInRenamePattern);
        }

        private void Setting_RenamePattern_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropAllowed(e, this.IsOrganizeTagAllowedInRenamePattern);
        }

        private void Setting_RenamePattern_PreviewDragLeave(object sender, DragEventArgs e)
        {
            Mouse.SetCursor(Cursors.Arrow);
        }

        private void Setting_FolderFormat_PreviewDragEnter(object sender, DragEventArgs e)
        {
            DropAllowed(e, this.IsOrganizeTagAllowedInFolderFormat);
        }

        private void Setting_FolderFormat_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropAllowed(e, this.IsOrganizeTagAllowedInFolderFormat);
        }

        private void Setting_FolderFormat_PreviewDragLeave(object sender, DragEventArgs e)
        {
            Mouse.SetCursor(Cursors.Arrow);
        }

        /// <summary>
        /// Decides the drop effect and cursor for a pattern box. Data without the "OrganizeElement"
        /// format makes GetData return null, so ToString throws into the empty catch and the drop
        /// counts as not allowed.
        /// </summary>
        private static void DropAllowed(DragEventArgs e, Func<string, bool> isOrganizeTagAllowed)
        {
            var dropAllowed = false;

            if (!e.Handled)
            {
                try
                {
                    var variable = e.Data.GetData("OrganizeElement").ToString();
                    dropAllowed = isOrganizeTagAllowed(variable);
                }
                catch
                {
                    // No OrganizeElement data
                }

                if (!dropAllowed)
                {
                    e.Effects = DragDropEffects.None;
                    Mouse.SetCursor(Cursors.No);
                }
                else
                {
                    e.Effects = DragDropEffects.Copy;
                    Mouse.SetCursor(Cursors.Arrow);
                }

                // Marking the event handled keeps later handlers for this drag event from running.
                e.Handled = true;
            }
        }

        private bool IsOrganizeTagAllowedInFolderFormat(string organizeTag)
        {
            // Refuses tags containing the file counter variable without its closing brace, or the
            // file-name variable; ContainsAny matches substrings and ignores case.
            return !organizeTag.ContainsAny(
                StringComparison.InvariantCultureIgnoreCase,
                new[]
                {
                    SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}'),
                    SettingProvider.Instance.VAR_FILENAME
                });
        }

        private bool IsOrganizeTagAllowedInRenamePattern(string organizeTag)
        {
            // The rename pattern accepts every tag.
            return true;
        }

        private bool IsOrganizeTagAllowedInLabelPattern(string organizeTag)
        {
            // Refuses the file counter, file name, extension and every file and content date
            // variable, two-digit year forms included; source and current-date variables stay
            // allowed.
            return !organizeTag.ContainsAny(
                StringComparison.InvariantCultureIgnoreCase,
                new[]
                {
                    SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}'),
                    SettingProvider.Instance.VAR_FILENAME,
                    SettingProvider.Instance.VAR_FILE_EXTENSION,
                    SettingProvider.Instance.VAR_FILE_YEAR4,
                    SettingProvider.Instance.VAR_FILE_YEAR2,
                    SettingProvider.Instance.VAR_FILE_MONTH,
                    SettingProvider.Instance.VAR_FILE_DAY,
                    SettingProvider.Instance.VAR_FILE_HOUR,
                    SettingProvider.Instance.VAR_FILE_MINUTE,
                    SettingProvider.Instance.VAR_FILE_SECOND,
                    SettingProvider.Instance.VAR_CONTENT_YEAR4,
                    SettingProvider.Instance.VAR_CONTENT_YEAR2,
                    SettingProvider.Instance.VAR_CONTENT_MONTH,
                    SettingProvider.Instance.VAR_CONTENT_DAY,
                    SettingProvider.Instance.VAR_CONTENT_HOUR,
                    SettingProvider.Instance.VAR_CONTENT_MINUTE,
                    SettingProvider.Instance.VAR_CONTENT_SECOND
                });
        }

        private void Setting_LabelPattern_Drop(object sender, DragEventArgs e)
        {
            // Each drop handler inserts the tag into its box and assigns the resulting text to its
            // property, which cleans the pattern and saves it.
            this.LabelPattern = this.DropOrganizeTagInPattern(sender, e);
        }

        private void Setting_RenamePattern_Drop(object sender, DragEventArgs e)
        {
            this.RenamePattern = this.DropOrganizeTagInPattern(sender, e);
        }

        private void Setting_FolderFormat_Drop(object sender, DragEventArgs e)
        {
            this.FolderFormat = this.DropOrganizeTagInPattern(sender, e);
        }

        /// <summary>
        /// Inserts the variable at the box's insertion point with OrganizeTagTextBox.InsertText.
        /// Errors are logged and the event is marked handled in either case, and the box text is
        /// returned in every path.
        /// </summary>
        private string DropOrganizeTagInPattern(object sender, DragEventArgs e)
        {
            var pattern = sender as Controls.OrganizeTagTextBox;

            if (!e.Handled)
            {
                try
                {
                    var variable = e.Data.GetData("OrganizeElement").ToString();
                    pattern.InsertText(variable);                    
                }
                catch (Exception exception)
                {
                    _logger.ErrorFormat("On Drop exception: {0}", exception.Message);
                }
                finally
                {
                    e.Handled = true;
                }
            }

            return pattern.Text;
        }

        private void CloudTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A new view model each time the tab becomes visible makes it read the current
            // settings again.
            if ((bool)e.NewValue)
            {
                this.CloudSettingsPanel.DataContext = new CloudSettingsViewModel();
            }
        }

        private void Transfer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Same refresh-on-show rule as the Cloud tab, for the transfers panel.
                this.TransfersSettingsPanel.DataContext = new TransfersSettingsViewModel();
            }
        }

        private void Reporting_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Same refresh-on-show rule, with the dialog passed to the reporting view model.
                this.ReportingSettingsPanel.DataContext = new ReportingSettingsViewModel(this);
            }
        }

        /// <summary>
        /// The license properties below are plain backing fields whose setters always notify, even
        /// when the value is the same.
        /// </summary>
        public string FirstName
        {
            get
            {
                return this._firstName;
            }

            set
            {
                this._firstName = value;
                this.NotifyPropertyChanged(nameof(this.FirstName));
            }
        }

        public string LastName
        {
            get
            {
                return this._lastName;
            }

            set
            {
                this._lastName = value;
                this.NotifyPropertyChanged(nameof(this.LastName));
            }
        }

        public string Email
        {
            get
            {
                return this._email;
            }

            set
            {
                this._email = value;
                this.NotifyPropertyChanged(nameof(this.Email));
            }
        }

        public string LicenseType
        {
            get
            {
                return this._licenseType;
            }

            set
            {
                this._licenseType = value;
                this.NotifyPropertyChanged(nameof(this.LicenseType));
            }
        }

        public string UserName
        {
            get
            {
                return this._userName;
            }

            set
            {
                this._userName = value;
                this.NotifyPropertyChanged(nameof(this.UserName));
            }
        }

        public string ExpirationDate
        {
            get
            {
                return this._expirationDate;
            }

            set
            {
                this._expirationDate = value;
                this.NotifyPropertyChanged(nameof(this.ExpirationDate));
            }
        }

        public bool LicenseExpires
        {
            get
            {
                return this._licenseExpires;
            }

            set
            {
                this._licenseExpires = value;
                this.NotifyPropertyChanged(nameof(this.LicenseExpires));
            }
        }

        public int DaysUntilExpired
        {
            get
            {
                return this._daysUntilExpired;
            }

            set
            {
                this._daysUntilExpired = value;
                this.NotifyPropertyChanged(nameof(this.DaysUntilExpired));
            }
        }

        public string UpdatesUntil
        {
            get
            {
                return this._updatesUntil;
            }

            set
            {
                this._updatesUntil = value;
                this.NotifyPropertyChanged(nameof(this.UpdatesUntil));
            }
        }

        public int DaysWithUpdates
        {
            get
            {
                return this._daysWithUpdates;
            }

            set
            {
                this._daysWithUpdates = value;
                this.NotifyPropertyChanged(nameof(this.DaysWithUpdates));
            }
        }

        public int DaysInTrial
        {
            get
            {
                return this._daysInTrial;
            }

            set
            {
                this._daysInTrial = value;
                this.NotifyPropertyChanged(nameof(this.DaysInTrial));
            }
        }

        public bool ShowUpdateLimit
        {
            get
            {
                return this._showUpdateLimit;
            }

            set
            {
                this._showUpdateLimit = value;
                this.NotifyPropertyChanged(nameof(this.ShowUpdateLimit));
            }
        }

        public string LimeProcessStateDescription
        {
            get
            {
                return this._limeProcessStateDescription;
            }

            set
            {
                this._limeProcessStateDescription = value;
                this.NotifyPropertyChanged(nameof(this.LimeProcessStateDescription));
            }
        }

        public LicenseProcessState LimeProcessState
        {
            get
            {
                return this._limeProcessState;
            }

            set
            {
                // Only a real change notifies and refreshes the description from the enum's
                // description text.
                if (value != this._limeProcessState)
                {
                    this._limeProcessState = value;
                    this.NotifyPropertyChanged(nameof(this.LimeProcessState));
                    this.LimeProcessStateDescription = this._limeProcessState.GetEnumDescription();
                }
            }
        }

        /// <summary>
        /// Fills the License tab from the licence controller's licence information. Dates are shown in local time;
        /// a licence without an expiry or updates end date hides that line.
        /// </summary>
        private void SetLicenseInformation()
        {
            var licenseInformation = BuyLicense.Instance.LicenseInformation;

            this.FirstName = licenseInformation.FirstName;
            this.LastName = licenseInformation.LastName;
            this.Email = licenseInformation.Email;
            // First and last name are joined with a space and trimmed, so a first name "Ann" alone
            // gives "Ann" rather than "Ann ".
            this.UserName = $"{licenseInformation.FirstName} {licenseInformation.LastName}".Trim();
            // Trial takes precedence over Pro; otherwise the plain or Pro application name is
            // shown.
            this.LicenseType = SettingProvider.Instance.InTrial
                ? Localization.Localized.SettingsLicenseTrialHeader
                : licenseInformation.Pro ? SettingProvider.Instance.AppNamePro : SettingProvider.Instance.AppName;
            this.DaysInTrial = SettingProvider.Instance.TrialDaysLeft;

            // The expiry and updates-limit lines are shown only when their dates exist; the date
            // strings are empty otherwise.
            this.LicenseExpires = licenseInformation.ExpirationDate.HasValue;
            this.ExpirationDate = licenseInformation.ExpirationDate?.ToLocalTime().ToShortDateString() ?? string.Empty;
            this.DaysUntilExpired = licenseInformation.DaysLeft;

            this.ShowUpdateLimit = licenseInformation.UpdatesUntil.HasValue;
            this.UpdatesUntil = licenseInformation.UpdatesUntil?.ToLocalTime().ToShortDateString() ?? string.Empty;
            this.DaysWithUpdates = licenseInformation.UpdatesDaysLeft;
        }

        private void RequestTrialMailButton_Click(object sender, RoutedEventArgs e)
        {
            // After the onboarding trial request returns, the license display is refreshed.
            Onboarding.OnboardingLogic.ShowOnboardingTrialRequest(this);
            this.SetLicenseInformation();
        }

        private void RequestTrialExtensionButton_Click(object sender, RoutedEventArgs e)
        {
            // Starts a prepared mailto link with the system's mail handler.
            ProcessHelper.StartProcess("mailto:offshoot@vendor.example?subject=Trial%20extension&body=Hi%20guys!%0D%0A%0D%0ACan%20I%20get%20a%20trial%20extension%20please?%20My%20very%20very%20very%20good%20reason%20for%20not%20buying%20a%20license%20yet%20is%0D%0AA.%20my%20mom%20did%20not%20give%20me%20any%20allowance%20this%20week:(%0D%0AB.%20I%20spent%20all%20my%20money%20on%20sweets%20and%20candy:)%0D%0AC.%20Other,%20namely:%0D%0A%0D%0A");
        }

        private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // An empty key makes ActivateLicense prompt for one.
            await this.ActivateLicense(string.Empty);
        }

        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            await this.DeactivateLicense();
        }

        private void BuyLicense_Click(object sender, RoutedEventArgs e)
        {
            // Purchase URL built by VanityRedirectHelper with a source tag naming this button.
            BrowserHelper.OpenInDefaultBrowser(VanityRedirectHelper.Instance.BuyLicenseUrl("settings-buy-btn"));
        }

        private void ExtendLicense_Click(object sender, RoutedEventArgs e)
        {
            // The extend, add-activations and upgrade links include the current product key.
            BrowserHelper.OpenInDefaultBrowser(VanityRedirectHelper.Instance.ExtendUrl(BuyLicense.Instance.LicenseInformation.ProductKey, "settings-extend-btn"));
        }

        private void AddActivations_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser(VanityRedirectHelper.Instance.AddActivationsUrl(BuyLicense.Instance.LicenseInformation.ProductKey, "settings-add-activations-btn"));
        }

        private void UpgradeToPro_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser(VanityRedirectHelper.Instance.UpgradeToProUrl(BuyLicense.Instance.LicenseInformation.ProductKey, "settings-upgrade-to-pro-btn"));
        }

        /// <summary>
        /// Requests the trial license.
        /// </summary>
        /// <param name="email">The email.</param>
        public async void RequestTrialLicense(string email)
        {
            // The busy state is shown while the trial request runs; afterwards the fields are
            // refreshed and any error is shown.
            this.LimeProcessState =  LicenseProcessState.REQUEST_TRIAL;
            await BuyLicense.Instance.ActivateTrial(email, true, true);
            this.LimeProcessState = LicenseProcessState.NONE;
            this.SetLicenseInformation();
            this.ShowActivationErrorIfNeeded();
        }

        /// <summary>
        /// Activates the license.
        /// </summary>
        /// <returns>True if activation succeeded.</returns>
        public async Task<bool> ActivateLicense(string key)
        {
            bool activationSucceeded = false;
            // Without a key, asks for one with the controller's product key validation; a
            // cancelled or empty answer skips everything and returns false.
            if (string.IsNullOrEmpty(key))
            {
                key = InputDialog.ShowDialog(
                    this,
                    Localization.Localized.ActivateDialogTitle,
                    Localization.Localized.ActivateDialogDescription,
                    Localization.Localized.ActivateDialogActivateButton,
                    Localization.Localized.AlertCancel,
                    BuyLicense.Instance.ProductKeyValidation,
                    string.Empty,
                    string.Empty,
                    Localization.Localized.CueBannerActivationNumber);
            }

            if (!string.IsNullOrEmpty(key))
            {
                this.LimeProcessState =  LicenseProcessState.ACTIVATING;

                activationSucceeded = await BuyLicense.Instance.ActivateLicense(key, true);

                if (activationSucceeded)
                {
                    // A successful activation with no email on file, while the license state is
                    // one of the trial-email maximum states, needs a name and email before it is
                    // complete.
                    if (string.IsNullOrEmpty(BuyLicense.Instance.LicenseInformation.Email))
                    {
                        List<string> details = null;

                        // The loop asks again while the dialog is cancelled and the state stays in
                        // those states; each cancel first offers deactivation with its
                        // confirmation dialog.
                        while (details == null && 
                               BuyLicense.Instance.LicenseInformation.LicenseState.In(
                                   LicenseState.TRIALEMAILINSTANCEMAXREACHED, 
                                   LicenseState.TRIALEMAILMAXREACHED))
                        {
                            details = new MultipleInputDialog()
                                         .AddInput(
                                            MultipleInputDialog.InputType.TEXTBOX,
                                             Localization.Localized.CueBannerFirstName,
                                             BuyLicense.Instance.LicenseInformation.FirstName,
                                             null,
                                             string.Empty)
                                         .AddInput(
                                         MultipleInputDialog.InputType.TEXTBOX,
                                         Localization.Localized.CueBannerLastName,
                                         BuyLicense.Instance.LicenseInformation.LastName,
                                         null,
                                         string.Empty)
                                         .AddInput(
                                             MultipleInputDialog.InputType.TEXTBOX,
                                             Localization.Localized.CueBannerEmail,
                                             BuyLicense.Instance.LicenseInformation.Email,
                                             new EmailValidationRule(),
                                             string.Empty)
                                         .ShowDialog(
                                             this,
                                             Localization.Localized.ActivateDialogTitle,
                                             Localization.Localized.UpdateLicenseDescription,
                                             MessageBoxButton.OKCancel);

                            if (details == null)
                            {
                                // Cancel pressed: deactivate license
                                await this.DeactivateLicense(true);
                            }
                        }

                        if (details != null)
                        {
                            // Answers come back in dialog order: [0] first name, [1] last name,
                            // [2] email; the update call takes the email first.
                            if (!await BuyLicense.Instance.UpdateLicenseInformation(
                                details[2],
                                details[0],
                                details[1]))
                            {
                                AlertDialog.ShowDialog(this, Localization.Localized.LicenseGeneralError, Localization.Localized.GeneralErrorDescription, MessageBoxButton.OK);
                            }
                        }
                    }
                }

                // Runs after both success and failure, so the state, fields and any error message
                // reflect the outcome; the key is passed on for the error links.
                this.LimeProcessState =  LicenseProcessState.NONE;
                this.SetLicenseInformation();
                this.ShowActivationErrorIfNeeded(key);
            }

            return activationSucceeded;
        }

        /// <summary>
        /// Deactivates the license.
        /// </summary>
        /// <returns>True if deactivation succeeded.</returns>
        public async Task<bool> DeactivateLicense(bool showDialog = true)
        {
            bool deactivationSucceeded = false;
            var deactivateDialogDescription = BuyLicense.Instance.LicenseInformation.Pro
                                                  ? Localization.Localized.DeactivateDialogDescriptionPro
                                                  : Localization.Localized.DeactivateDialogDescription;
            // With showDialog false the confirmation is skipped; otherwise only Deactivate (value
            // 1) proceeds, and Cancel returns false.
            if (!showDialog ||
                1 == AlertDialog.ShowCustomDialog(
                    this,
                    Localization.Localized.DeactivateDialogTitle,
                    deactivateDialogDescription,
                    new Tuple<string, bool, int>[]
                    {
                        new Tuple<string, bool, int>(Localization.Localized.DeactivateDialogDeactivateButton, false, 1),
                        new Tuple<string, bool, int>(Localization.Localized.AlertCancel, true, 0),
                    }))
            {
                deactivationSucceeded = await this.processDeactivation(deactivationSucceeded);
            }

            return deactivationSucceeded;
        }
        
        /// <summary>
        /// Shows DEACTIVATING while the controller call runs, then refreshes and shows any error;
        /// returns the controller's result.
        /// </summary>
        private async Task<bool> processDeactivation(bool deactivationSucceeded)
        {
            this.LimeProcessState =  LicenseProcessState.DEACTIVATING;

            deactivationSucceeded = await BuyLicense.Instance.DeactivateLicense(true, true);

            this.LimeProcessState =  LicenseProcessState.NONE;

            this.SetLicenseInformation();
            this.ShowActivationErrorIfNeeded();
            return deactivationSucceeded;
        }

        private async void ShowActivationErrorIfNeeded(string key = null)
        {
            // Reads the controller's last error; NONE shows nothing. Each error picks a localized
            // title and description, while LIME and SERVER errors use the description text from
            // the licence information.
            if (BuyLicense.Instance.LicenseInformation.Error != LicenseError.NONE)
            {
                string title = string.Empty;
                string description = string.Empty;

                switch (BuyLicense.Instance.LicenseInformation.Error)
                {
                    case LicenseError.TRIAL_NOT_ELIGIBLE:
                        title = Localization.Localized.LicenseTrialActivationError;
                        description = Localization.Localized.LicenseErrorNotEligible;
                        break;
                    case LicenseError.INVALID_KEY:
                        title = Localization.Localized.LicenseInvalidKey;
                        description = Localization.Localized.LicenseErrorInvalidKey;
                        break;
                    case LicenseError.KEY_NOT_FOUND:
                        title = Localization.Localized.LicenseInvalidKey;
                        description = Localization.Localized.LicenseErrorInvalidKey;
                        break;
                    case LicenseError.BLOCKED:
                        title = Localization.Localized.LicenseActivationError;
                        description = Localization.Localized.LicenseErrorBlocked;
                        break;
                    case LicenseError.ALREADY_ACTIVATED:
                        title = Localization.Localized.LicenseActivationError;
                        description = Localization.Localized.LicenseErrorAlreadyActivated;
                        break;
                    case LicenseError.NO_ACTIVATIONS_LEFT:
                        title = Localization.Localized.LicenseNoActivationLeftError;
                        description = Localization.Localized.LicenseErrorNoActivationsLeft;
                        break;
                    case LicenseError.ACTIVATE_PROJECT_LICENSE_FAILED:
                        title = Localization.Localized.LicenseActivationError;
                        description = Localization.Localized.LicenseErrorActivateProjectLicenseFailed;
                        break;
                    case LicenseError.GENERAL:
                        title = Localization.Localized.LicenseGeneralError;
                        description = Localization.Localized.LicenseErrorGeneral;
                        break;
                    case LicenseError.LIME_ERROR:
                    case LicenseError.SERVER_ERROR:
                        title = Localization.Localized.LicenseActivationError;
                        description = BuyLicense.Instance.LicenseInformation.ErrorDescription;
                        break;
                    case LicenseError.OFFLINE:
                        title = Localization.Localized.LicenseOfflineError;
                        description = Localization.Localized.LicenseErrorOffline;
                        break;
                    case LicenseError.DATETIME_TAMPERED:
                        title = Localization.Localized.LicenseErrorDateTimeTamperedTitle;
                        description = Localization.Localized.LicenseErrorDateTimeTamperedDescription;
                        break;
                    case LicenseError.NONE:
                        break;
                }

                // Offline: a dialog with a more-info button that opens the activation help page.
                if (BuyLicense.Instance.LicenseInformation.Error == LicenseError.OFFLINE)
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (AlertDialog.ShowCustomDialog(
                            this,
                            title,
                            description,
                            new Tuple<string, bool, int>[]
                            {
                                new Tuple<string, bool, int>(Localization.Localized.AlertMoreInfo, false, 1),
                                new Tuple<string, bool, int>(Localization.Localized.AlertOk, true, 0),
                            }) == 1)
                        {
                            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/activation");
                        }
                    }), DispatcherPriority.Normal);
                }
                else if (BuyLicense.Instance.LicenseInformation.Error == LicenseError.NO_ACTIVATIONS_LEFT)
                {
                    // No activations left: the key is used to build the add and manage URLs, and
                    // ACTIVATING is shown until the posted dialogs are done.
                    string addActivationsUrl = VanityRedirectHelper.Instance.AddActivationsUrl(key, "dialog-activation-error-no-activations-add-activations-btn");
                    string manageLicensesUrl = VanityRedirectHelper.Instance.ManageLicensesUrl(key);

                    this.LimeProcessState =  LicenseProcessState.ACTIVATING;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            // When the license can be retrieved and has a single activation that
                            // is in use, the user can move it here, add activations or cancel.
                            if (await BuyLicense.Instance.RetrieveHLMLicense(false)
                                && BuyLicense.Instance.HasSingleActivation)
                            {
                                if (BuyLicense.Instance.ActivationsInUse)
                                {
                                    switch (AlertDialog.ShowCustomDialog(
                                        this,
                                        Localization.Localized.SoftActivationAlertTitle,
                                        Localization.Localized.SoftActivationAlertDescription,
                                        new Tuple<string, bool, int>[]
                                        {
                                            new Tuple<string, bool, int>(Localization.Localized.SoftActivationAlertButtonMoveHere, true, 0),
                                            new Tuple<string, bool, int>(Localization.Localized.SoftActivationAlertButtonAddActivations, true, 1),
                                            new Tuple<string, bool, int>(Localization.Localized.AlertCancel, false, 2),
                                        }))
                                    {
                                        case 0:
                                            {
                                                // Move here removes all activations and then retries
                                                // activation with the same key.
                                                if (await BuyLicense.Instance.RemoveAllActivations(true))
                                                {
                                                    await this.ActivateLicense(key);
                                                }
                                            }

                                            break;
                                        case 1:
                                            // Add activations opens the purchase page and then
                                            // marks the pending activation as ignored; Cancel only
                                            // marks it ignored.
                                            BrowserHelper.OpenInDefaultBrowser(addActivationsUrl);
                                            BuyLicense.Instance.IgnorePendingSoftActivation();
                                            break;
                                        case 2:
                                            BuyLicense.Instance.IgnorePendingSoftActivation();
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // Otherwise the generic choice is offered: Manage (2), Add (1) and
                                // Cancel (0, handled by the default case).
                                Tuple<string, bool, int>[] tuples =
                                    {
                                        new Tuple<string, bool, int>(Localization.Localized.AlertManageActivations, false, 2),
                                        new Tuple<string, bool, int>(Localization.Localized.AlertAddActivations, false, 1),
                                        new Tuple<string, bool, int>(Localization.Localized.AlertCancel, true, 0)
                                    };

                                switch (AlertDialog.ShowCustomDialog(
                                    this,
                                    title,
                                    description,
                                    tuples))
                                {
                                    case 1:
                                        BrowserHelper.OpenInDefaultBrowser(addActivationsUrl);
                                        break;
                                    case 2:
                                        BrowserHelper.OpenInDefaultBrowser(manageLicensesUrl);
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // Reset after every branch, including the one where no dialog was
                            // shown.
                            this.LimeProcessState = LicenseProcessState.NONE;
                        }), DispatcherPriority.Normal);
                }
                else
                {
                    // Any other error: a single OK alert, posted so it opens after the current
                    // work finishes.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AlertDialog.ShowDialog(
                        this,
                        title,
                        description,
                        MessageBoxButton.OK);
                    }), DispatcherPriority.Normal);
                }
            }
        }

        public string CanisterInstallLocation
        {
            get
            {
                // Looked up once per dialog instance. A missing path or a path whose file is
                // absent becomes an empty string, and later changes on disk are not seen by this
                // instance.
                if (this._canisterInstallLocation == null)
                {
                    this._canisterInstallLocation = SettingProvider.Instance.CanisterInstallLocation;
                    if (this._canisterInstallLocation == null || !File.Exists(this._canisterInstallLocation))
                    {
                        this._canisterInstallLocation = string.Empty;
                    }
                }

                return this._canisterInstallLocation;
            }
        }

        public bool CanisterInstalled
        {
            // Installed means the cached path is not empty.
            get { return CanisterInstallLocation != string.Empty; }
        }

        /// <summary>
        /// Stored under CanisterEnabled and notified only on change.
        /// </summary>
        public bool CanisterEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("CanisterEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("CanisterEnabled"))
                {
                    SettingProvider.Instance.SetValue("CanisterEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.CanisterEnabled));
                }
            }
        }

        public string CanisterDestinations
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("CanisterDestinations");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("CanisterDestinations"))
                {
                    // Empty text deletes the key so the store's default applies; the other
                    // Canister text settings below do the same.
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.DeleteValue("CanisterDestinations");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("CanisterDestinations", value);
                    }

                    this.NotifyPropertyChanged(nameof(this.CanisterDestinations));
                }
            }
        }

        public string CanisterTapeName
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("CanisterTapeName");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("CanisterTapeName"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.DeleteValue("CanisterTapeName");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("CanisterTapeName", value);
                    }

                    this.NotifyPropertyChanged(nameof(this.CanisterTapeName));
                }
            }
        }

        public string CanisterCreateFolders
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("CanisterCreateFolders");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("CanisterCreateFolders"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.DeleteValue("CanisterCreateFolders");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("CanisterCreateFolders", value);
                    }

                    this.NotifyPropertyChanged(nameof(this.CanisterCreateFolders));
                }
            }
        }

        private void CanisterDestinations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The same commit-or-revert pattern, applied to the Canister destinations box.
                this.CanisterDestinations = this.txtCanisterDestinations.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtCanisterDestinations.Text = this.CanisterDestinations;
                this.ClearKeyboardFocus();
            }
        }

        private void CanisterTapeName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.CanisterTapeName = this.txtCanisterTapeName.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtCanisterTapeName.Text = this.CanisterTapeName;
                this.ClearKeyboardFocus();
            }
        }

        private void CanisterCreateFolders_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.CanisterCreateFolders = this.txtCanisterCreateFolders.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtCanisterCreateFolders.Text = this.CanisterCreateFolders;
                this.ClearKeyboardFocus();
            }
        }

        private void CanisterIntegrationLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/canister");
        }
        
        private void OpenOrGetCanister_Click(object sender, RoutedEventArgs e)
        {
            // When installed, the app is opened through its URL scheme; otherwise its product page
            // opens in the browser.
            if (this.CanisterInstalled)
            {
                ProcessHelper.StartProcess("canister://open");
            }
            else
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/canister");
            }
        }

        // FOOLCAT
        public string FoolcatInstallLocation
        {
            get
            {
                // Same lazy lookup as the Canister path: once per dialog, empty when no existing
                // file is found.
                if (this._foolcatInstallLocation == null)
                {
                    this._foolcatInstallLocation = SettingProvider.Instance.FoolcatInstallLocation;
                    if (this._foolcatInstallLocation == null || !File.Exists(this._foolcatInstallLocation))
                    {
                        this._foolcatInstallLocation = string.Empty;
                    }
                }

                return this._foolcatInstallLocation;
            }
        }

        public bool FoolcatInstalled
        {
            // Installed means the cached path is not empty.
            get { return FoolcatInstallLocation != string.Empty; }
        }

        public bool FoolcatEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("FoolcatEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("FoolcatEnabled"))
                {
                    SettingProvider.Instance.SetValue("FoolcatEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.FoolcatEnabled));
                }
            }
        }

        public string FoolcatDestinations
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("FoolcatDestinations");
            }

            set
            {
                // Unlike FoolcatReportName, empty destinations are stored as they are rather than
                // deleted.
                if (value != SettingProvider.Instance.GetValue<string>("FoolcatDestinations"))
                {
                    SettingProvider.Instance.SetValue("FoolcatDestinations", value);
                    this.NotifyPropertyChanged(nameof(this.FoolcatDestinations));
                }
            }
        }

        public string FoolcatReportLocation
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("FoolcatReportLocation");
            }

            set
            {
                // The combo handler below writes this key directly rather than going through this
                // setter.
                if (value != SettingProvider.Instance.GetValue<string>("FoolcatReportLocation"))
                {
                    SettingProvider.Instance.SetValue("FoolcatReportLocation", value);
                    this.NotifyPropertyChanged(nameof(this.FoolcatReportLocation));
                }
            }
        }

        public string FoolcatReportName
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("FoolcatReportName");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("FoolcatReportName"))
                {
                    // Empty text deletes the key so the store's default applies.
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.DeleteValue("FoolcatReportName");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("FoolcatReportName", value);
                    }

                    this.NotifyPropertyChanged(nameof(this.FoolcatReportName));
                }
            }
        }

        public string FoolcatReportDescription
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("FoolcatReportDescription");
            }

            set
            {
                // Empty text is stored as it is.
                if (value != SettingProvider.Instance.GetValue<string>("FoolcatReportDescription"))
                {
                    SettingProvider.Instance.SetValue("FoolcatReportDescription", value);
                    this.NotifyPropertyChanged(nameof(this.FoolcatReportDescription));
                }
            }
        }

        public List<string> FoolcatReportOptions
        {
            get
            {
                return this._foolcatReportOptions;
            }

            set
            {
                // A reference comparison, so every new list from PopulateFoolcatReportLocations
                // replaces the old one and notifies.
                if (value != this._foolcatReportOptions)
                {
                    this._foolcatReportOptions = value;
                    this.NotifyPropertyChanged(nameof(this.FoolcatReportOptions));
                }            
            }
        }

        private void FoolcatDestinations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.FoolcatDestinations = this.txtFoolcatDestinations.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtFoolcatDestinations.Text = this.FoolcatDestinations;
                this.ClearKeyboardFocus();
            }
        }

        private void FoolcatReportName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.FoolcatReportName = this.txtFoolcatReportName.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtFoolcatReportName.Text = this.FoolcatReportName;
                this.ClearKeyboardFocus();
            }
        }

        private void FoolcatReportDescription_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.FoolcatReportDescription = this.txtFoolcatReportDescription.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtFoolcatReportDescription.Text = this.FoolcatReportDescription;
                this.ClearKeyboardFocus();
            }
        }

        private void OpenOrGetFoolcat_Click(object sender, RoutedEventArgs e)
        {
            if (this.FoolcatInstalled)
            {
                ProcessHelper.StartProcess("foolcat://preferences");
            }
            else
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/foolcat");
            }
        }

        private void FoolcatReportLocations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Entries are: folder name (only when a folder is set), on-destination, separator,
            // browse. A count of 3 means no folder is set, so index 0 is on-destination; with a
            // count of 4 it is index 1.
            if ((this.FoolcatReportLocations.SelectedIndex == 0 && this.FoolcatReportLocations.Items.Count == 3) ||
                 (this.FoolcatReportLocations.SelectedIndex == 1 && this.FoolcatReportLocations.Items.Count == 4))
            {
                SettingProvider.Instance.DeleteValue("FoolcatReportLocation");
                this.PopulateFoolcatReportLocations(null);
            }
            else if (this.FoolcatReportLocations.SelectedIndex == this.FoolcatReportLocations.Items.Count - 1)
            {
                // Browse opens a folder picker starting at the stored location, then brings this
                // window back to the front; only the first returned path is stored.
                var s = WpfDialogs.SelectItemsDialog(true, SettingProvider.Instance.GetValue<string>("FoolcatReportLocation"), false, Dispatcher.CurrentDispatcher);
                this.Activate();

                if (s != null && s.Length > 0)
                {
                    SettingProvider.Instance.SetValue("FoolcatReportLocation", s[0]);
                    this.PopulateFoolcatReportLocations(s[0]);
                }
            }

            // The selection always returns to the first entry, which shows either the chosen
            // folder or the on-destination entry.
            this.FoolcatReportLocations.SelectedIndex = 0;
        }

        private void PopulateFoolcatReportLocations(string reportLocation)
        {
            List<string> presetOptions = new List<string>();
            if (!string.IsNullOrEmpty(reportLocation))
            {
                // Only the last path part is shown, for example "D:\Reports\Day1" shows "Day1",
                // and the full path goes into the tooltip; a path ending in a separator shows an
                // empty part.
                presetOptions.Add(reportLocation.Split(Path.DirectorySeparatorChar).Last());
                FoolcatReportLocations.ToolTip = reportLocation;
            }

            presetOptions.Add(Localization.Localized.SettingsIntegrationFoolcatReportLocationOnDestination);
            presetOptions.Add("ALVATRO-Separator");
            presetOptions.Add(Localization.Localized.SettingsIntegrationFoolcatBrowseReportLocation);
            this.FoolcatReportOptions = presetOptions;
            this.FoolcatReportLocations.SelectedIndex = 0;            
        }
        
        public bool ScratchInstalled
        {
            // Installed whenever a location is known, with no file check, unlike the Canister and
            // Foolcat lookups.
            get { return SettingProvider.Instance.ScratchInstallLocation != null; }
        }

        public bool ScratchEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("ScratchEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("ScratchEnabled"))
                {
                    SettingProvider.Instance.SetValue("ScratchEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.ScratchEnabled));
                }
            }
        }

        public string ScratchDestinations
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("ScratchDestinations");
            }

            set
            {
                // Empty destinations are stored as they are.
                if (value != SettingProvider.Instance.GetValue<string>("ScratchDestinations"))
                {
                    SettingProvider.Instance.SetValue("ScratchDestinations", value);
                    this.NotifyPropertyChanged(nameof(this.ScratchDestinations));
                }
            }
        }

        public string ScratchExtensions
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("ScratchExtensions");
            }

            set
            {
                // Empty text deletes the ScratchExtensions key; ScratchGroup and ScratchTimeline
                // do the same, while ScratchProject stores empty text.
                if (value != SettingProvider.Instance.GetValue<string>("ScratchExtensions"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.DeleteValue("ScratchExtensions");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("ScratchExtensions", value);
                    }

                    this.NotifyPropertyChanged(nameof(this.ScratchExtensions));
                }
            }
        }

        public string ScratchProject
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("ScratchProject");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("ScratchProject"))
                {
                    SettingProvider.Instance.SetValue("ScratchProject", value);
                    this.NotifyPropertyChanged(nameof(this.ScratchProject));
                }
            }
        }

        public string ScratchGroup
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("ScratchGroup");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("ScratchGroup"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.DeleteValue("ScratchGroup");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("ScratchGroup", value);
                    }

                    this.NotifyPropertyChanged(nameof(this.ScratchGroup));
                }
            }
        }

        public string ScratchTimeline
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("ScratchTimeline");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("ScratchTimeline"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.DeleteValue("ScratchTimeline");
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("ScratchTimeline", value);
                    }

                    this.NotifyPropertyChanged(nameof(this.ScratchTimeline));
                }
            }
        }

        private void ScratchDestinations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ScratchDestinations = this.txtScratchDestinations.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtScratchDestinations.Text = this.ScratchDestinations;
                this.ClearKeyboardFocus();
            }
        }

        private void ScratchExtensions_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ScratchExtensions = this.txtScratchExtensions.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtScratchExtensions.Text = this.ScratchExtensions;
                this.ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// The same caret-keeping revalidation as the extensions filter, using
        /// ValidateExtensionsString for the Scratch extensions box.
        /// </summary>
        private void ScratchExtensionMatch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                this._scratchExtensionMatchCursorPosition = this.txtScratchExtensions.SelectionStart;
                this._scratchExtensionMatchAtEnd = this._scratchExtensionMatchCursorPosition == this.txtScratchExtensions.Text.Length;
                this.txtScratchExtensions.Text = FilterRuleHelper.ValidateExtensionsString(this.txtScratchExtensions.Text);
                if (this._scratchExtensionMatchAtEnd)
                {
                    this.txtScratchExtensions.SelectionStart = this.txtScratchExtensions.Text.Length;
                }
                else
                {
                    this.txtScratchExtensions.SelectionStart = this._scratchExtensionMatchCursorPosition;
                }
            }
        }

        private void ScratchProject_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ScratchProject = this.txtScratchProject.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtScratchProject.Text = this.ScratchProject;
                this.ClearKeyboardFocus();
            }
        }

        private void ScratchGroup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ScratchGroup = this.txtScratchGroup.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtScratchGroup.Text = this.ScratchGroup;
                this.ClearKeyboardFocus();
            }
        }

        private void ScratchTimeline_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ScratchTimeline = this.txtScratchTimeline.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtScratchTimeline.Text = this.ScratchTimeline;
                this.ClearKeyboardFocus();
            }
        }

        private void OpenOrGetScratch_Click(object sender, RoutedEventArgs e)
        {
            // Starts the executable only when the stored path exists on disk; a known path whose
            // file is missing does nothing, and no path opens the web page instead.
            var scratchInstallLocation = SettingProvider.Instance.ScratchInstallLocation;
            if (!string.IsNullOrEmpty(scratchInstallLocation))
            {
                if (File.Exists(scratchInstallLocation))
                {
                    ProcessHelper.StartProcess(scratchInstallLocation);
                }
            }
            else
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/external/offshoot/scratch");
            }
        }

        private void ScratchLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/scratch");
        }

        public bool IconikEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("IconikEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("IconikEnabled"))
                {
                    SettingProvider.Instance.SetValue("IconikEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.IconikEnabled));
                }
            }
        }

        public string IconikDestinations
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("IconikDestinations");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("IconikDestinations"))
                {
                    SettingProvider.Instance.SetValue("IconikDestinations", value);
                    this.NotifyPropertyChanged(nameof(this.IconikDestinations));
                }
            }
        }

        public string IconikExtensions
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("IconikExtensions");
            }

            set
            {
                // Any text, empty included, is stored as it is.
                if (value != SettingProvider.Instance.GetValue<string>("IconikExtensions"))
                {
                    SettingProvider.Instance.SetValue("IconikExtensions", value);
                    this.NotifyPropertyChanged(nameof(this.IconikExtensions));
                }
            }
        }

        /// <summary>
        /// Empty text deletes the key. Otherwise the text between a closing brace and the next
        /// opening brace is removed, so "{A}, {B} x {C}" is stored as "{A}{B}{C}"; text before the
        /// first brace or after the last one stays.
        /// </summary>
        public string IconikElements
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("IconikElements");
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    SettingProvider.Instance.DeleteValue("IconikElements");
                }
                else
                {
                    Regex regex = new Regex(@"(?<=\})[^{]*[^}]*(?=\{)");
                    value = regex.Replace(value, "");
                    SettingProvider.Instance.SetValue("IconikElements", value);
                }

                // Notifies on every set, whether or not the value changed.
                this.NotifyPropertyChanged(nameof(this.IconikElements));
            }
        }
        private void IconikDestinations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.IconikDestinations = this.txtIconikDestinations.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtIconikDestinations.Text = this.IconikDestinations;
                this.ClearKeyboardFocus();
            }
        }

        private void IconikExtensions_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.IconikExtensions = this.txtIconikExtensions.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtIconikExtensions.Text = this.IconikExtensions;
                this.ClearKeyboardFocus();
            }
        }

        private void IconikExtensions_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                this._iconikExtensionsCursorPosition = this.txtIconikExtensions.SelectionStart;
                this._iconikExtensionsCursorAtEnd = this._iconikExtensionsCursorPosition == this.txtIconikExtensions.Text.Length;
                // The same caret-keeping revalidation as the Scratch extensions box, for the
                // Iconik extensions box.
                this.txtIconikExtensions.Text = FilterRuleHelper.ValidateExtensionsString(this.txtIconikExtensions.Text);
                if (this._iconikExtensionsCursorAtEnd)
                {
                    this.txtIconikExtensions.SelectionStart = this.txtIconikExtensions.Text.Length;
                }
                else
                {
                    this.txtIconikExtensions.SelectionStart = this._iconikExtensionsCursorPosition;
                }
            }
        }

        private void IconikElements_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Committed text goes through the IconikElements setter, which strips the text
                // between tags.
                this.IconikElements = this.txtIconikElements.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtIconikElements.Text = this.IconikElements;
                this.ClearKeyboardFocus();
            }
        }

        private void IconikLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/iconik");
        }

        /// <summary>
        /// True while the service is in the ERROR state.
        /// </summary>
        public bool OffShootServiceError => Service.ServiceProvider.Instance.ServiceState == ServiceState.ERROR;
        
        private void RalleLorLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://docs.vendor.example/vendor/integrations/rallelor");
        }

        private void IXDEFENLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/ixdefen");
        }

        private void IXDEFENGetDiscount_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/external/offshoot/ixdefen-coupon");
        }

        public bool ExplorerExtensionEnabled
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("ExplorerExtensionEnabled");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("ExplorerExtensionEnabled"))
                {
                    SettingProvider.Instance.SetValue("ExplorerExtensionEnabled", value);
                    this.NotifyPropertyChanged(nameof(this.ExplorerExtensionEnabled));
                }

                // Install or uninstall runs on every set, even when the value did not change, so
                // setting true again repeats the install.
                if (value)
                {
                    ExplorerExtension.ExplorerExtensionManager.Install("OffShoot", "OffShoot.exe", "offshoot://");
                }
                else
                {
                    ExplorerExtension.ExplorerExtensionManager.Uninstall();
                }
            }            
        }

        private void ExplorerExtensionLearnMore_Click(object sender, RoutedEventArgs e)
        {
            FenleNex.Win.SharedDependencies.Utilities.Browser.BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/finder-explorer-integration");
        }

        private void ScriptingTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // The scripting panel gets a fresh view model each time it becomes visible, with
                // the dialog passed in.
                this.ScriptingSettingsPanel.DataContext = new ScriptingSettingsViewModel(this);
            }
        }

        /// <summary>
        /// I/O options map onto keys prefixed IOParameters and follow the usual
        /// read-compare-write-notify pattern.
        /// </summary>
        public bool AsyncIORead
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("IOParametersAsyncIORead");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("IOParametersAsyncIORead"))
                {
                    SettingProvider.Instance.SetValue("IOParametersAsyncIORead", value);
                    this.NotifyPropertyChanged(nameof(this.AsyncIORead));
                }
            }
        }

        public bool AsyncIOWrite
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("IOParametersAsyncIOWrite");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("IOParametersAsyncIOWrite"))
                {
                    SettingProvider.Instance.SetValue("IOParametersAsyncIOWrite", value);
                    this.NotifyPropertyChanged(nameof(this.AsyncIOWrite));
                }
            }
        }

        public bool UseReadCache
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("IOParametersReadCache");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("IOParametersReadCache"))
                {
                    SettingProvider.Instance.SetValue("IOParametersReadCache", value);
                    this.NotifyPropertyChanged(nameof(this.UseReadCache));
                }
            }
        }

        public bool UseWriteCache
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("IOParametersWriteCache");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("IOParametersWriteCache"))
                {
                    SettingProvider.Instance.SetValue("IOParametersWriteCache", value);
                    this.NotifyPropertyChanged(nameof(this.UseWriteCache));
                }
            }
        }

        public bool FlushImmediately
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("IOParametersFlushImmediately");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("IOParametersFlushImmediately"))
                {
                    SettingProvider.Instance.SetValue("IOParametersFlushImmediately", value);
                    this.NotifyPropertyChanged(nameof(this.FlushImmediately));
                }
            }
        }

        private void cbBufferSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 stores 0; index n stores 2^(n+19) bytes, so 1 gives 1,048,576, 2 gives
            // 2,097,152 and 3 gives 4,194,304.
            if ((sender as ComboBox).SelectedIndex == 0)
            {
                this.BufferSize = 0;
            }
            else
            {
                this.BufferSize = (int)Math.Pow(2, (sender as ComboBox).SelectedIndex + 19);
            }
        }

        public int BufferSize
        {
            get
            {
                return SettingProvider.Instance.GetValue<int>("IOParametersBufferSize");
            }

            set
            {
                try
                {
                    // Multiples of 512, 0 included, are stored when they differ. Any other value,
                    // or a failure while storing, writes 0x1000000 (16,777,216) instead. The
                    // setter always notifies so the bound control reads the stored value again.
                    if (value % 512 == 0)
                    {
                        if (value != SettingProvider.Instance.GetValue<int>("IOParametersBufferSize"))
                        {
                            SettingProvider.Instance.SetValue("IOParametersBufferSize", value);
                        }
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("IOParametersBufferSize", 0x1000000);
                    }
                }
                catch
                {
                    SettingProvider.Instance.SetValue("IOParametersBufferSize", 0x1000000);
                }

                this.NotifyPropertyChanged(nameof(this.BufferSize));
            }
        }

        public int ThreadConcurrency
        {
            get
            {
                return SettingProvider.Instance.GetValue<int>("IOParametersThreadConcurrency");
            }

            set
            {
                try
                {
                    // Negative values are stored as 0, and a failure while storing also writes 0;
                    // always notifies.
                    if (value >= 0)
                    {
                        if (value != SettingProvider.Instance.GetValue<int>("IOParametersThreadConcurrency"))
                        {
                            SettingProvider.Instance.SetValue("IOParametersThreadConcurrency", value);
                        }
                    }
                    else
                    {
                        SettingProvider.Instance.SetValue("IOParametersThreadConcurrency", 0);
                    }
                }
                catch
                {
                    SettingProvider.Instance.SetValue("IOParametersThreadConcurrency", 0);
                }

                this.NotifyPropertyChanged(nameof(this.ThreadConcurrency));
            }
        }
        
        /// <summary>
        /// Uses SettingProvider's own WriteFiles property rather than a keyed value.
        /// </summary>
        public bool WriteFiles
        {
            get
            {
                return SettingProvider.Instance.WriteFiles;
            }

            set
            {
                if (value != SettingProvider.Instance.WriteFiles)
                {
                    SettingProvider.Instance.WriteFiles = value;
                    this.NotifyPropertyChanged(nameof(this.WriteFiles));

                    // Turning file writing off also turns off write hashing, file attributes and
                    // verification and sets the hash type to NONE, each through its own property
                    // so their bindings refresh; turning it on restores none of them.
                    if (!value)
                    {
                        this.WriteHashing = false;
                        this.WriteFileAttributes = false;
                        this.Verification = false;
                        this.HashType = HashTypeEnum.NONE;
                    }
                }
            }
        }

        public bool WriteFileAttributes
        {
            get
            {
                return SettingProvider.Instance.WriteFileAttributes;
            }

            set
            {
                if (value != SettingProvider.Instance.WriteFileAttributes)
                {
                    SettingProvider.Instance.WriteFileAttributes = value;
                    this.NotifyPropertyChanged(nameof(this.WriteFileAttributes));
                }
            }
        }

        /// <summary>
        /// Hashing options map onto keys prefixed Hashing.
        /// </summary>
        public bool ReadHashing
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("HashingReadHashing");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("HashingReadHashing"))
                {
                    SettingProvider.Instance.SetValue("HashingReadHashing", value);
                    this.NotifyPropertyChanged(nameof(this.ReadHashing));
                }
            }
        }

        public bool WriteHashing
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("HashingWriteHashing");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("HashingWriteHashing"))
                {
                    SettingProvider.Instance.SetValue("HashingWriteHashing", value);
                    this.NotifyPropertyChanged(nameof(this.WriteHashing));
                }
            }
        }

        public bool Verification
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("HashingVerification");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("HashingVerification"))
                {
                    SettingProvider.Instance.SetValue("HashingVerification", value);
                    this.NotifyPropertyChanged(nameof(this.Verification));
                }
            }
        }

        public HashTypeEnum HashType
        {
            get
            {
                return SettingProvider.Instance.GetValue<HashTypeEnum>("HashingHashType");
            }

            set
            {
                if (value != SettingProvider.Instance.GetValue<HashTypeEnum>("HashingHashType"))
                {
                    SettingProvider.Instance.SetValue("HashingHashType", value);
                    this.NotifyPropertyChanged(nameof(this.HashType));
                }
            }
        }

        private void HashTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Attached in Loaded after the initial selection; items that are not a HashTypeEnum
            // are ignored.
            if (sender != null && sender is ComboBox)
            {
                var comboBox = (ComboBox)sender;
                if (comboBox.SelectedItem is HashTypeEnum)
                {
                    this.HashType = (HashTypeEnum)comboBox.SelectedItem;
                }
            }
        }

        /// <summary>
        /// Connect state: the pincode text shown as client id, whether Connect is enabled, and a
        /// request-in-progress flag.
        /// </summary>
        private string _connectClientId;
        private bool _connectEnabled;
        private bool _connectProcessingRequest;

        /// <summary>
        /// Holds the pincode text from PincodeChangedEvent; null means no pincode has arrived yet.
        /// </summary>
        public string ConnectClientId
        {
            get
            {
                return this._connectClientId;
            }

            set
            {
                if (value != this._connectClientId)
                {
                    this._connectClientId = value;
                    this.NotifyPropertyChanged(nameof(this.ConnectClientId));
                }
            }
        }

        public bool ConnectProcessingRequest
        {
            get
            {
                return this._connectProcessingRequest;
            }

            set
            {
                if (value != this._connectProcessingRequest)
                {
                    this._connectProcessingRequest = value;
                    this.NotifyPropertyChanged(nameof(this.ConnectProcessingRequest));
                }
            }
        }

        private void ConnectTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each visibility change loads the stored enabled flag when it differs from the cached
            // field, going through the setter so client creation or cleanup runs.
            if (this.ConnectEnabled != SettingProvider.Instance.GetValue<bool>("ConnectEnabled"))
            {
                this.ConnectEnabled = SettingProvider.Instance.GetValue<bool>("ConnectEnabled");
                this.NotifyPropertyChanged(nameof(this.ConnectTab_IsVisibleChanged));
            }
        }

        public bool ConnectEnabled
        {
            get
            {
                // The getter also creates the Connect client and requests a pincode when Connect
                // is enabled and no pincode is shown yet; the spinner stays visible until
                // PincodeChangedEvent.
                if (this._connectEnabled && this.ConnectClientId == null)
                {
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.CreateClient(
                        "Hedge",
                        SettingProvider.Instance.GetValue<string>("ConnectClientName"),
                        SystemInformation.GetHardWareInformation().Guid,
                        BuyLicense.Instance.LicenseInformation.ProductKey,
                        SettingProvider.Instance.GetValue<string>("ConnectReleaseType"));
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.GetPincode();
                    this.PincodeSpinnerVisibility = Visibility.Visible;
                }

                return this._connectEnabled;
            }

            set
            {
                // Enabling with no pincode creates the client, using the stored client name, the
                // hardware GUID and the product key, and requests a pincode. Any other case,
                // disabling or enabling while a pincode is present, clears the pincode and hides
                // its controls.
                if (value && this.ConnectClientId == null)
                {
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.CreateClient(
                        "Hedge",
                        SettingProvider.Instance.GetValue<string>("ConnectClientName"),
                        SystemInformation.GetHardWareInformation().Guid,
                        BuyLicense.Instance.LicenseInformation.ProductKey,
                        SettingProvider.Instance.GetValue<string>("ConnectReleaseType"));
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.GetPincode();
                    this.PincodeSpinnerVisibility = Visibility.Visible;
                }
                else
                {
                    this.ConnectClientId = null;
                    this.CopyPincodeVisibility = Visibility.Collapsed;
                    this.PincodeSpinnerVisibility = Visibility.Collapsed;
                }

                // The stored flag and the field change, and notify, only when the value really
                // differs.
                if (value != this._connectEnabled)
                {
                    SettingProvider.Instance.SetValue("ConnectEnabled", value);
                    this._connectEnabled = value;
                    this.NotifyPropertyChanged(nameof(this.ConnectEnabled));
                }
            }
        }

        public string ConnectClientName
        {
            get
            {
                return SettingProvider.Instance.GetValue<string>("ConnectClientName");
            }

            set
            {
                // Empty text deletes the key, and the client is then updated with whatever the
                // store returns after the deletion.
                if (string.IsNullOrEmpty(value) && value != this.ConnectClientName)
                {
                    SettingProvider.Instance.DeleteValue("ConnectClientName");
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.UpdateClient(
                        SettingProvider.Instance.GetValue<string>("ConnectClientName"), true);
                    this.NotifyPropertyChanged(nameof(this.ConnectClientName));
                }
                else if (value != this.ConnectClientName)
                {
                    SettingProvider.Instance.SetValue("ConnectClientName", value);
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.UpdateClient(
                        SettingProvider.Instance.GetValue<string>("ConnectClientName"), true);
                    this.NotifyPropertyChanged(nameof(this.ConnectClientName));
                }
            }
        }

        private void ClientName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ConnectClientName = this.txtConnectClientName.Text;
                this.ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                this.txtConnectClientName.Text = this.ConnectClientName;
                this.ClearKeyboardFocus();
            }
        }

        private void RevokeAccess_Click(object sender, RoutedEventArgs e)
        {
            // Runs only while the stored flag is on: clears the pincode, shows the spinner, asks
            // the controller to revoke every subscriber, and plays the hide animation on the
            // confirmation label.
            if (SettingProvider.Instance.GetValue<bool>("ConnectEnabled"))
            {
                this.ConnectClientId = null;
                this.PincodeSpinnerVisibility = Visibility.Visible;
                this.CopyPincodeVisibility = Visibility.Collapsed;
                FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.RevokeAllSubscribersAccess();
                ((Storyboard)this.Resources["labelHideAnimation"]).Begin(this.txtConnectAccessRevoked);
            }
        }

        private void ConnectLearnMore_Click(object sender, RoutedEventArgs e)
        {
            FenleNex.Win.SharedDependencies.Utilities.Browser.BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/connect");
        }

        private void OpenConnect_Click(object sender, RoutedEventArgs e)
        {
            FenleNex.Win.SharedDependencies.Utilities.Browser.BrowserHelper.OpenInDefaultBrowser("https://connect3.vendor.example/");
        }

        private void CopyPincode_Click(object sender, RoutedEventArgs e)
        {
            // Setting the clipboard can throw while another process holds it; up to 10 attempts
            // are made 100 ms apart, about one second in total. If all fail, nothing is copied,
            // but the copied label still animates.
            int retries = 10;
            while (retries > 0)
            {
                try
                {
                    System.Windows.Clipboard.SetDataObject(this.txtConnectPincode.Text);
                }
                catch
                {
                    retries--;
                    new System.Threading.ManualResetEvent(false).WaitOne(100);
                    continue;
                }

                break;
            }

            ((Storyboard)this.Resources["labelHideAnimation"]).Begin(this.txtConnectPincodeCopied);
        }
        private void PincodeChangedEvent(object sender, EventArgs e)
        {
            // Shows the pincode only once it has a value; a null pincode leaves the spinner
            // showing.
            if (FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.Pincode.Value != null)
            {
                this.ConnectClientId = FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.Pincode.Value.ToString();
                this.PincodeSpinnerVisibility = Visibility.Collapsed;
                this.CopyPincodeVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Spinner starts collapsed and is shown while a pincode is being requested.
        /// </summary>
        private Visibility _pincodeSpinnerVisibility = Visibility.Collapsed;
        public Visibility PincodeSpinnerVisibility
        {
            get
            {
                return this._pincodeSpinnerVisibility;
            }

            set
            {
                this._pincodeSpinnerVisibility = value;
                this.NotifyPropertyChanged(nameof(this.PincodeSpinnerVisibility));
            }
        }

        /// <summary>
        /// The copy button starts collapsed and is shown once a pincode arrives.
        /// </summary>
        private Visibility _copyPincodeVisibility = Visibility.Collapsed;
        public Visibility CopyPincodeVisibility
        {
            get
            {
                return this._copyPincodeVisibility;
            }

            set
            {
                this._copyPincodeVisibility = value;
                this.NotifyPropertyChanged(nameof(this.CopyPincodeVisibility));
            }
        }

        private void Button_CloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The stored culture is selected before its handler is attached, and the hash type
            // likewise, so neither initial selection writes back to settings.
            var obj = SettingProvider.Instance.GetValue<string>("CurrentLanguage");
            if (!string.IsNullOrEmpty(obj))
            {
                this.Setting_Language.SelectedItem = new System.Globalization.CultureInfo(obj);
            }

            this.Setting_Language.SelectionChanged += this.Language_SelectionChanged;

            this.HashTypes.SelectedItem = this.HashType;
            this.HashTypes.SelectionChanged += this.HashTypes_SelectionChanged;        }

        private void SettingTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Focus is cleared on every tab change; selecting the Transfers tab also deletes the
            // OnboardingHasReviewedVerificationSettings value each time.
            this.ClearKeyboardFocus();

            if ((sender as TabControl)?.SelectedItem == this.TransfersTab)
            {
                SettingProvider.Instance.DeleteValue("OnboardingHasReviewedVerificationSettings");
            }
        }

        private void SettingsDialog_Activated(object sender, EventArgs e)
        {
            // The preset and the date are reloaded when the window is activated, because both can
            // change while it is inactive, for example when the day passes midnight.
            this.SetWorkFlow();
            this.NotifyPropertyChanged(nameof(this.CurrentDate));
        }

        private void SettingsDialog_Deactivated(object sender, EventArgs e)
        {
            this.ClearKeyboardFocus();
        }

        private void ClearKeyboardFocus()
        {
            // Moves keyboard focus to the tab control's parent through UIHelper.
            UIHelper.SetFocusToParent(this.SettingTabs);
        }

        /// <summary>
        /// Lets other code reload the working preset and refresh the organize fields.
        /// </summary>
        public void RefreshWorkflow()
        {
            this.SetWorkFlow();
        }

        public void Dispose()
        {
            // Removes the two WorkFlowProvider handlers attached in the constructor.
            WorkFlowProvider.Instance.Presets.CollectionChanged -= this.Presets_CollectionChanged;
            WorkFlowProvider.Instance.PropertyChanged -= this.WorkFlowProvider_PropertyChanged;
        }

        private void IntegrationsTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabcontrol = sender as TabControl;
            // Skips collapsed tabs by moving the selection to the next one. Setting SelectedIndex
            // raises this event again, so a run of collapsed tabs is passed one by one, while a
            // collapsed last tab stays selected.
            if (tabcontrol.SelectedIndex > -1 && (tabcontrol.SelectedItem as TabItem).Visibility == Visibility.Collapsed)
            {
                if (tabcontrol.SelectedIndex + 1 < tabcontrol.Items.Count)
                {
                    e.Handled = true;
                    tabcontrol.SelectedIndex = tabcontrol.SelectedIndex + 1;
                }
            }
        }
    }
}
