/*
 * Backs a WPF settings window whose XAML binds to the dialog's own properties, many of them live
 * views of keys in SettingProvider that raise PropertyChanged when written. Organize properties
 * switch source on WorkFlowProvider.PresetsUsed: in preset mode they read and write
 * m_WorkFlowCopy, loaded by SetWorkFlow, and save it through SavePreset; otherwise they use global
 * setting keys. Text boxes commit on Enter and revert on Escape before ClearKeyboardFocus moves
 * focus away, and drag handlers let organize tags be dropped into the pattern boxes. License,
 * Connect and integration sections drive LimeLMProvider, ConnectController and external launches,
 * and license errors are shown through dialogs queued on the dispatcher.
 */
using HedgeSettings;
using BusinessLogic.Engine;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Preset;
using IBusinessLogic.Entities.WorkFlow;
using log4net;
using LimeLM;
using Localization;
using Microsoft.WindowsAPICodePack.Dialogs;
using Resources.Types;
using RalleLor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;
using Utilities;
using Utilities.Enums;
using Utilities.Collection;
using Utilities.Browser;
using Utilities.Formatting;
using Utilities.Numbers;
using Utilities.Hardware;
using System.Windows.Shell;
using Utilities.FileSystem;
using Utilities.Network;
using Utilities.VolumeManagement;
using LongPath;
using Utilities.UserInterface;
using Microsoft.WindowsAPICodePack.Shell;
using Resources;
using Path = LongPath.Path;
using Application = System.Windows.Application;
using System.Runtime.InteropServices;
using CheckBox = System.Windows.Controls.CheckBox;
using RalvaRel.OrganizeTags;
using System.Text.RegularExpressions;
using FenleNex.Win.SharedDependencies.Connect;
using HedgeDialogComponent;
using RalvaRel.Controls;
using FenleNex.StorageBrowserComponent.Utils;
using FenleNex.StorageBrowser.StorageBrowserDialog;
using WPFLocalizeExtension.Engine;
using RalvaRel.Interface;
using RalvaRel.Dialogs.s3;
using Utilities.StringExtensions;
using Connect = FenleNex.Win.SharedDependencies.Connect;
using RalvaRel.UiUtils;
using ExplorerExtension;

namespace RalvaRel.Dialogs
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window, INotifyPropertyChanged, ISettingsDialog, IDisposable
    {
        #region Logger

        /// <summary>
        /// One logger shared by every instance, named after the type that declares the running
        /// method, so its output can be filtered per class.
        /// </summary>
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Logger

        #region Fields

        /// <summary>
        /// Items for the PresetSelection combo box: preset names and, when at least one preset
        /// exists, a separator marker followed by the New, Duplicate and Manage entries.
        /// PresetSelection_SelectionChanged recognises those three only by their position from the
        /// end, so the order built in PopulatePresetOptions must be kept.
        /// </summary>
        private List<string> m_PresetOptions;
        private bool m_OrganizeFieldsEnabled;
        /// <summary>
        /// The preset that the organize properties read and write whenever
        /// WorkFlowProvider.PresetsUsed is true. SetWorkFlow assigns it from
        /// WorkFlowProvider.Instance.SelectedPreset; it must be set before any organize getter runs
        /// in preset mode, since those getters dereference it.
        /// </summary>
        private WorkFlowCopy m_WorkFlowCopy;
        /// <summary>
        /// Caret state saved by Setting_ExtensionsFilter_KeyUp before the text is replaced by its
        /// normalized form, so the caret can be put back afterwards.
        /// </summary>
        private int m_ExtensionsFilterCursorPosition;
        private bool m_ExtensionsFilterCursorAtEnd;
        /// <summary>
        /// Raw pipe-joined string last read by the CustomOrganizeTags getter. The setter compares
        /// its newly joined string against this cache, not against the store, so a read must come
        /// before a write for that comparison to reflect the stored value.
        /// </summary>
        private string m_CustomOrganizeTags;
        /// <summary>
        /// Items of OrganizeTagsItemsControl: the fixed default tags followed by the user's custom
        /// tags. LoadOrganizeTags clears and refills it on every change instead of editing it in
        /// place.
        /// </summary>
        private ObservableCollection<IOrganizeTag> m_OrganizeTags;
        /// <summary>
        /// Pointer position, relative to the window, at the last press or move over a tag;
        /// OrganizeTag_MouseMove compares against it to decide whether a drag starts.
        /// </summary>
        private Point m_StartPoint;
        /// <summary>
        /// Drag preview drawn on OrganizeTab's adorner layer while a tag is dragged;
        /// OrganizeTag_GiveFeedback moves it to the pointer and the queued drag action removes it
        /// when the drag ends.
        /// </summary>
        private UserControlAdorner m_Adorner;
        private string m_FirstName;
        private string m_LastName;
        private string m_Email;
        private string m_LicenseType;
        private string m_UserName;
        private string m_ExpirationDate;
        private bool m_LicenseExpires;
        private int m_DaysUntilExpired;
        private string m_UpdatesUntil;
        private int m_DaysWithUpdates;
        private int m_DaysInTrial;
        private bool m_ShowUpdateLimit;
        private string m_LimeProcessStateDescription;
        /// <summary>
        /// Current licensing operation, shown through LimeProcessStateDescription; the asynchronous
        /// license methods set it before awaiting the provider and put it back to None afterwards.
        /// </summary>
        private LimeProcessState m_LimeProcessState;
        /// <summary>
        /// Lazily filled cache for FoolcatInstallLocation: null means not looked up yet, an empty
        /// string means the stored path was missing or no file exists there.
        /// </summary>
        private string m_FoolcatInstallLocation;
        private List<string> m_FoolcatReportOptions;
        /// <summary>
        /// Caret state for txtScratchExtensions, saved and restored around normalization in
        /// ScratchExtensionMatch_KeyUp.
        /// </summary>
        private int m_ScratchExtensionMatchCursorPosition;
        private bool m_ScratchExtensionMatchAtEnd;
        /// <summary>
        /// Caret state for txtIconikExtensions, saved and restored around normalization in
        /// IconikExtensions_KeyUp.
        /// </summary>
        private int m_IconikExtensionsCursorPosition;
        private bool m_IconikExtensionsCursorAtEnd;

        #endregion Fields

        #region ctor

        /// <summary>
        /// Fills the fixed combo box sources, loads organize tags and license data, subscribes to
        /// tab, preset, provider and pincode events, creates the cloud view models and finally
        /// loads the selected preset and the preset list. Later steps depend on earlier ones, so
        /// reordering them needs care.
        /// </summary>
        public SettingsDialog()
        {
            InitializeComponent();

            // Bindings in the XAML resolve against the dialog's own properties, which is why each
            // setter raises PropertyChanged itself.
            DataContext = this;

            // Cultures offered by the language combo box, taken from the localization dictionary;
            // SettingsDialog_Loaded later selects the stored one among them.
            AvailableCultures = LocalizeDictionary.Instance.MergedAvailableCultures;

            // hashing settings
            HashTypes.ItemsSource = Enum.GetValues(typeof(HashTypeEnum));

            // organize tab

            // filter rule dropdown
            OrganizeFileFilterType.ItemsSource = Enum.GetValues(typeof(FileFilterType));

            // ignore folders dropdown
            OrganizeIgnoreFoldersType.ItemsSource = Enum.GetValues(typeof(IgnoreFoldersType));

            // time options
            TimeOffset.ItemsSource = new[]
            {
                new TimeSpan(hours: 0, minutes: 0, seconds: 0),
                new TimeSpan(hours: 1, minutes: 0, seconds: 0),
                new TimeSpan(hours: 2, minutes: 0, seconds: 0),
                new TimeSpan(hours: 3, minutes: 0, seconds: 0),
                new TimeSpan(hours: 4, minutes: 0, seconds: 0),
                new TimeSpan(hours: 5, minutes: 0, seconds: 0),
                new TimeSpan(hours: 6, minutes: 0, seconds: 0),
            };

            #region Organize Tags

            // The collection must exist before LoadOrganizeTags, which clears it, fills it and
            // binds it to OrganizeTagsItemsControl.
            m_OrganizeTags = new ObservableCollection<IOrganizeTag>();
            LoadOrganizeTags();

            #endregion Organize Tags

            #region License Information

            // Fills the license properties once at construction; the license buttons call this
            // again after each provider operation.
            SetLicenseInformation();

            #endregion License Information

            // The language and hash type selection handlers are attached only inside the Loaded
            // handler, after their stored values have been selected.
            Loaded += SettingsDialog_Loaded;

            SettingTabs.SelectionChanged += SettingTabs_SelectionChanged;

            // Keeps the preset combo box and the organize fields in step with preset list and
            // selection changes made anywhere in the program.
            WorkFlowProvider.Instance.Presets.CollectionChanged += Presets_CollectionChanged;
            WorkFlowProvider.Instance.PropertyChanged += WorkFlowProvider_PropertyChanged;
            // A new pincode from the Connect controller arrives through PincodeChangedEvent, which
            // shows it and hides the spinner.
            ConnectController.Instance.PincodeChangedEvent += this.PincodeChangedEvent;

            // The cloud panel and its two S3 sub-panels get separate view models, and the two S3
            // view models receive this dialog. CloudTab_IsVisibleChanged later replaces only the
            // outer panel's view model.
            CloudSettingsPanel.DataContext = new Settings.Cloud.CloudSettingsViewModel();
            CloudSettingsPanel.AWSS3Settings.DataContext = new Settings.Cloud.AWS.AWSS3SettingsViewModel(this);
            CloudSettingsPanel.GenericS3Settings.DataContext = new Settings.Cloud.Generic.GenericS3SettingsViewModel(this);

            // Must run before PopulatePresetOptions: assigning PresetOptions notifies
            // OrganizeValuesAreDefault, whose getter reads ExtensionsFilter and the other organize
            // properties, and in preset mode those dereference m_WorkFlowCopy.
            SetWorkFlow();

            PopulatePresetOptions();

            // Update report location values
            PopulateFoolcatReportLocations(SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportLocation"));
        }

        /// <summary>
        /// Runs when another part of the program selects a different preset; other property changes
        /// of the provider are ignored.
        /// </summary>
        private void WorkFlowProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkFlowProvider.SelectedPreset))
            {
                // The combo box shows the new preset's name before SetWorkFlow reloads
                // m_WorkFlowCopy and refreshes the organize bindings.
                PresetSelection.SelectedItem = WorkFlowProvider.Instance.SelectedPreset.Name;
                SetWorkFlow();
            }
        }
        #endregion ctor

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name; every caller in this class passes the name
        /// explicitly, so the CallerMemberName default is not relied on.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged

        #region General

        /// <summary>
        /// Asks for confirmation before clearing suppressed alerts. The Cancel button carries no
        /// action; only the Reset button carries yesAction.
        /// </summary>
        private void ResetAlertOptOuts_Click(object sender, RoutedEventArgs e)
        {
            var yesAction = new Action(() =>
            {
                // Deletes the whole AlertOptOut setting rather than single entries, so every alert
                // previously opted out shows again.
                SettingProvider.Instance.GetSetting("AlertOptOut").DeleteValue();
            });

            AlertDialog.Show(this, Hedge.WarningOnResetSuppressedAlertsTitle, Hedge.WarningOnResetSuppressedAlertsDescription,
                             new Tuple<string, bool, Action>[] { new Tuple<string, bool, Action>(Hedge.AlertCancel, false, null),
                                                                 new Tuple<string, bool, Action>(Hedge.AlertReset, true, yesAction) },
                             null);
        }

        /// <summary>
        /// Live view of the AutoSource RecentEnabled key: the getter reads the store on each access
        /// with no cached copy, and the setter writes and notifies only when the value differs from
        /// what is stored. Many setting-backed properties below follow this same compare, write,
        /// notify pattern.
        /// </summary>
        public bool AutoDropRecentEnabled
        {
            get
            {
                return SettingProvider.Instance.GetSetting("AutoSource").GetValue<bool>("RecentEnabled");
            }
            set
            {
                // Re-assigning the stored value does nothing at all: no write and no
                // PropertyChanged.
                if (value != SettingProvider.Instance.GetSetting("AutoSource").GetValue<bool>("RecentEnabled"))
                {
                    SettingProvider.Instance.GetSetting("AutoSource").SetValue<bool>(value, "RecentEnabled");
                    NotifyPropertyChanged(nameof(AutoDropRecentEnabled));
                }
            }
        }

        public bool AutoDropEnabled
        {
            get
            {
                return SettingProvider.Instance.GetSetting("AutoSource").GetValue<bool>("Enabled");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("AutoSource").GetValue<bool>("Enabled"))
                {
                    SettingProvider.Instance.GetSetting("AutoSource").SetValue<bool>(value, "Enabled");
                    NotifyPropertyChanged(nameof(AutoDropEnabled));
                }
            }
        }

        public string AutoSourceSearchPattern
        {
            get
            {
                return SettingProvider.Instance.GetSetting("AutoSource").GetValue<string>("SearchPattern");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("AutoSource").GetValue<string>("SearchPattern"))
                {
                    SettingProvider.Instance.GetSetting("AutoSource").SetValue<string>(value, "SearchPattern");
                    NotifyPropertyChanged(nameof(AutoSourceSearchPattern));
                }
            }
        }
        /// <summary>
        /// Unlike the AutoSource properties, this setting holds a single value and is read and
        /// written without a sub-key.
        /// </summary>
        public bool AutoDestinationEnabled
        {
            get
            {
                return SettingProvider.Instance.GetSetting("AutoDestinationEnabled").GetValue<bool>();
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("AutoDestinationEnabled").GetValue<bool>())
                {
                    SettingProvider.Instance.GetSetting("AutoDestinationEnabled").SetValue<bool>(value);
                    NotifyPropertyChanged(nameof(AutoDestinationEnabled));
                }
            }
        }

        public bool AutoEjectEnabled
        {
            get
            {
                return SettingProvider.Instance.GetSetting("AutoEjectEnabled").GetValue<bool>();
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("AutoEjectEnabled").GetValue<bool>())
                {
                    SettingProvider.Instance.GetSetting("AutoEjectEnabled").SetValue<bool>(value);
                    NotifyPropertyChanged(nameof(AutoEjectEnabled));
                }
            }
        }

        public bool Notification
        {
            get
            {
                return SettingProvider.Instance.GetSetting("NotificationEnabled").GetValue<bool>();
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("NotificationEnabled").GetValue<bool>())
                {
                    SettingProvider.Instance.GetSetting("NotificationEnabled").SetValue<bool>(value);
                    NotifyPropertyChanged(nameof(Notification));
                }
            }
        }

        public bool BetaUpdate
        {
            get
            {
                return SettingProvider.Instance.GetSetting("BetaUpdatesEnabled").GetValue<bool>();
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("BetaUpdatesEnabled").GetValue<bool>())
                {
                    SettingProvider.Instance.GetSetting("BetaUpdatesEnabled").SetValue<bool>(value);
                    NotifyPropertyChanged(nameof(BetaUpdate));
                }
            }
        }

        /// <summary>
        /// Session date derived from the Date setting. When the stored Current value falls on
        /// today, the Offset span is subtracted: Current today at 01:30 with Offset 2:00 gives
        /// yesterday at 23:30, so the session day stays on the previous calendar day until the
        /// offset has passed. A stored Current on any other day is returned unchanged and the
        /// offset is ignored.
        /// </summary>
        public DateTime CurrentDate
        {
            get
            {
                var now = SettingProvider.Instance.GetSetting("Date").GetValue<DateTime>("Current");
                // Compares dates only, so the time part of Current plays no role in choosing the
                // branch.
                if (now.Date == DateTime.Today)
                {
                    return now.Subtract(SettingProvider.Instance.GetSetting("Date").GetValue<TimeSpan>("Offset"));
                }
                else
                {
                    return now;
                }
            }
            // Values whose year is 999 or lower are dropped without notification or source reset.
            // Picking today deletes the Current key rather than storing it, and any other day is
            // stored only when its date differs from the effective CurrentDate. Notifications and
            // the source reset run whenever the year check passes, even if nothing was written.
            set
            {
                if (value.Year > 999)
                {
                    if (value.Date == DateTime.Today)
                    {
                        SettingProvider.Instance.GetSetting("Date").DeleteValue("Current");
                    }
                    else
                    {
                        // Compares against the offset-adjusted CurrentDate, so picking the day
                        // already shown writes nothing.
                        if (value.Date != CurrentDate.Date)
                        {
                            SettingProvider.Instance.GetSetting("Date").SetValue<DateTime>(value, "Current");
                        }
                    }

                    NotifyPropertyChanged(nameof(CurrentDate));
                    NotifyPropertyChanged(nameof(DateIsCustom));

                    // The engine's source added dates are reset after every accepted date pick.
                    LANRINIAEngineProvider.Instance.ResetSourcesAddedDate();
                }
            }
        }

        /// <summary>
        /// True when the raw stored Current value is not on today. It ignores Offset, so it stays
        /// false while CurrentDate already shows yesterday because of the midnight offset.
        /// </summary>
        public bool DateIsCustom
        {
            get
            {
                return DateTime.Today != SettingProvider.Instance.GetSetting("Date").GetValue<DateTime>("Current").Date;
            }
        }

        /// <summary>
        /// Hours past midnight during which the session still counts as the previous day; the
        /// TimeOffset combo box offers whole hours from 0 to 6. A value whose Hours part is 0
        /// deletes the Offset key instead of storing it.
        /// </summary>
        public TimeSpan MidnightOffset
        {
            get
            {
                return SettingProvider.Instance.GetSetting("Date").GetValue<TimeSpan>("Offset");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Date").GetValue<TimeSpan>("Offset"))
                {
                    // The effective date before and after the change decides whether sources are
                    // reset: with Current today at 01:00, moving Offset from 0 to 2 hours turns
                    // CurrentDate from today into yesterday, so the reset below runs; moving it
                    // from 2 to 3 hours keeps yesterday and skips it.
                    var lastDate = CurrentDate.Date;

                    // Only the Hours component is checked, so a span such as 0:30 also deletes the
                    // key; the combo box offers no such span.
                    if (value.Hours == 0)
                    {
                        SettingProvider.Instance.GetSetting("Date").DeleteValue("Offset");
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("Date").SetValue<TimeSpan>(value, "Offset");
                    }

                    var newDate = CurrentDate.Date;

                    NotifyPropertyChanged(nameof(MidnightOffset));
                    NotifyPropertyChanged(nameof(CurrentDate));
                    if (lastDate != newDate)
                    {
                        LANRINIAEngineProvider.Instance.ResetSourcesAddedDate();
                    }
                }
            }
        }

        /// <summary>
        /// Enter only moves focus away from the date picker; Escape first puts CurrentDate back
        /// into the picker so a half-typed date is discarded, then moves focus.
        /// </summary>
        private void DatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                //disable focus
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                DateSelection.SelectedDate = CurrentDate;
                ClearKeyboardFocus();
            }
        }

        public ObservableCollection<CultureInfo> AvailableCultures { get; private set; }

        /// <summary>
        /// Applies a language picked by the user. It is attached in SettingsDialog_Loaded after the
        /// stored language was selected, so that initial selection does not run it; items that are
        /// not CultureInfo values are ignored.
        /// </summary>
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null && sender is ComboBox)
            {
                var comboBox = (ComboBox)sender;

                if (comboBox.SelectedItem is CultureInfo)
                {
                    var selectedCulture = (CultureInfo)comboBox.SelectedItem;

                    m_Logger.DebugFormat("Culture changed to: {0}", selectedCulture.DisplayName);
                    // Switching the localization dictionary's culture updates the localized texts,
                    // and DefaultThreadCurrentUICulture covers threads started afterwards.
                    LocalizeDictionary.Instance.Culture = selectedCulture;
                    CultureInfo.DefaultThreadCurrentUICulture = selectedCulture;
                    // Stored as the culture name returned by CultureInfo.ToString, for example
                    // en-US, which SettingsDialog_Loaded turns back into a CultureInfo.
                    SettingProvider.Instance.GetSetting("CurrentLanguage").SetValue<string>(selectedCulture.ToString());
                }
            }
        }

        /// <summary>
        /// Drops typed text containing a character forbidden in folder names, except the wildcard
        /// characters that search patterns may use; marking the event handled stops the text from
        /// reaching the box.
        /// </summary>
        private void Setting_autoSourceNames_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.ContainsAny(StringComparison.InvariantCultureIgnoreCase, CharacterFormatting.ForbiddenFolderCharactersExceptWildCard))
            {
                //invalid character. dont allow it. do nothing.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Text fields here commit and revert by key rather than on every keystroke: Enter copies
        /// the box text into the property, which writes the setting, and Escape copies the stored
        /// value back into the box; both then move focus away. The later KeyDown handlers repeat
        /// this for their own fields.
        /// </summary>
        private void Setting_autoSourceNames_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                AutoSourceSearchPattern = Setting_AutoSourceNames.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                Setting_AutoSourceNames.Text = AutoSourceSearchPattern;
                ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// Today's date makes the CurrentDate setter delete the stored Current value instead of
        /// storing it.
        /// </summary>
        private void SetDateNow_Click(object sender, RoutedEventArgs e)
        {
            CurrentDate = DateTime.Today;
        }

        public void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Asks the engine to show the selected hidden drive again, then selects the first entry if
        /// the list still has any. Nothing happens without a selection.
        /// </summary>
        private async void RemoveHiddenDiskButton_Click(object sender, RoutedEventArgs e)
        {
            if (HiddenDisksList.SelectedItem != null)
            {
                LANRINIAEngineProvider.Instance.ShowDisk(HiddenDisksList.SelectedItem as IBusinessLogic.Entities.Storage.Drive);

                if (HiddenDisksList.Items.Count > 0)
                    HiddenDisksList.SelectedIndex = 0;
            }
        }
        #endregion

        #region Organize
        /// <summary>
        /// Source list for the preset combo box. A new list replaces the old one when either is
        /// null or their contents differ in order or value; an equal list is ignored, so rebuilding
        /// with the same names leaves the combo box alone.
        /// </summary>
        public List<string> PresetOptions
        {
            get
            {
                return m_PresetOptions;
            }
            set
            {
                // A null value also passes this test, so assigning null clears the list and
                // notifies.
                if (value == null || m_PresetOptions == null || !value.SequenceEqual(m_PresetOptions))
                {
                    m_PresetOptions = value;
                    PresetSelection.ItemsSource = PresetOptions;
                    NotifyPropertyChanged(nameof(PresetOptions));
                    NotifyPropertyChanged(nameof(OrganizeValuesAreDefault));
                }
            }
        }
        /// <summary>
        /// True when the four pattern fields are empty and folders are not ignored; FileFilterType
        /// and Incrementer are not considered. The global-mode setters raise it after each change.
        /// </summary>
        public bool OrganizeValuesAreDefault
        {
            get
            {
                return string.IsNullOrEmpty(ExtensionsFilter) &&
                       string.IsNullOrEmpty(RenamePattern) &&
                       string.IsNullOrEmpty(FolderFormat) &&
                       string.IsNullOrEmpty(LabelPattern) &&
                       IgnoreFoldersType == IgnoreFoldersType.DoNotIgnoreFolders;
            }
        }
        /// <summary>
        /// Set by SetWorkFlow from the selected preset's source review settings.
        /// </summary>
        public bool OrganizeFieldsEnabled
        {
            get { return m_OrganizeFieldsEnabled; }
            set
            {
                if (value != m_OrganizeFieldsEnabled)
                {
                    m_OrganizeFieldsEnabled = value;
                    NotifyPropertyChanged(nameof(OrganizeFieldsEnabled));
                }
            }
        }
        /// <summary>
        /// Filter mode, read from the preset in preset mode, otherwise derived from the JSON rules
        /// under Filter/Rules. Any exception while reading or parsing is logged and yields
        /// AcceptAllFiles, so the combo box still gets a value when the stored rules cannot be
        /// read.
        /// </summary>
        public FileFilterType FileFilterType
        {
            get
            {
                try
                {
                    return WorkFlowProvider.Instance.PresetsUsed ?
                        m_WorkFlowCopy.FileFilterType :
                        FilterRuleHelper.ToFileFilterType(FilterRuleHelper.JsonToFilterRules(SettingProvider.Instance.GetSetting("Filter").GetValue<string>("Rules")));
                }
                catch (Exception ex)
                {
                    m_Logger.Error($"Exception getting FileFilterType: {ex.Message}");
                    return FileFilterType.AcceptAllFiles;
                }
            }
            set
            {

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != m_WorkFlowCopy.FileFilterType)
                    {
                        m_WorkFlowCopy.FileFilterType = value;
                        // ExtensionsFilter is evaluated from the old rules before FilterRules is
                        // replaced, so the current extension list carries over under the new
                        // filter type.
                        m_WorkFlowCopy.FilterRules = FilterRuleHelper.ToFilterRules(ExtensionsFilter, value);
                        SavePreset(m_WorkFlowCopy);
                        NotifyPropertyChanged(nameof(FileFilterType));
                    }
                }
                else if (value != FileFilterType)
                {
                    // In global mode type and extensions share one JSON value, so both are rebuilt
                    // and stored together.
                    SettingProvider.Instance.GetSetting("Filter").SetValue<string>(FilterRuleHelper.FilterRulesToJson(FilterRuleHelper.ToFilterRules(ExtensionsFilter, value)), "Rules");
                    // No preset is written here; the call only has the provider run SelectPreset()
                    // without a name.
                    SavePreset(null);
                    NotifyPropertyChanged(nameof(FileFilterType));
                }
            }
        }
        /// <summary>
        /// Extension list text derived from the filter rules of the preset or of the Filter/Rules
        /// JSON; a failing read or parse is logged and gives an empty string. The setter rebuilds
        /// the rules from the new text together with the current FileFilterType.
        /// </summary>
        public string ExtensionsFilter
        {
            get
            {
                try
                {
                    return WorkFlowProvider.Instance.PresetsUsed ?
                        FilterRuleHelper.ToExtensionsString(m_WorkFlowCopy.FilterRules) :
                        FilterRuleHelper.ToExtensionsString(FilterRuleHelper.JsonToFilterRules(SettingProvider.Instance.GetSetting("Filter").GetValue<string>("Rules")));
                }
                catch (Exception ex)
                {
                    m_Logger.Error($"Exception getting ExtensionsFilter: {ex.Message}");
                    return string.Empty;
                }
            }
            set
            {
                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != FilterRuleHelper.ToExtensionsString(m_WorkFlowCopy.FilterRules))
                    {
                        m_WorkFlowCopy.FilterRules = FilterRuleHelper.ToFilterRules(value, FileFilterType);
                        SavePreset(m_WorkFlowCopy);
                        NotifyPropertyChanged(nameof(ExtensionsFilter));
                    }
                }
                else if (value != ExtensionsFilter)
                {
                    SettingProvider.Instance.GetSetting("Filter").SetValue<string>(FilterRuleHelper.FilterRulesToJson(FilterRuleHelper.ToFilterRules(value, FileFilterType)), "Rules");
                    SavePreset(null);
                    NotifyPropertyChanged(nameof(ExtensionsFilter));
                    NotifyPropertyChanged(nameof(OrganizeValuesAreDefault));
                }
            }
        }
        /// <summary>
        /// Folder-ignoring mode from the preset in preset mode, otherwise from the IgnoreFolders
        /// setting.
        /// </summary>
        public IgnoreFoldersType IgnoreFoldersType
        {
            get
            {
                return !WorkFlowProvider.Instance.PresetsUsed ?
                    SettingProvider.Instance.GetSetting("IgnoreFolders").GetValue<IgnoreFoldersType>() :
                    m_WorkFlowCopy.IgnoreFoldersType;
            }
            set
            {

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != m_WorkFlowCopy.IgnoreFoldersType)
                    {
                        m_WorkFlowCopy.IgnoreFoldersType = value;
                        SavePreset(m_WorkFlowCopy);
                        NotifyPropertyChanged(nameof(IgnoreFoldersType));
                    }
                }
                else if (value != SettingProvider.Instance.GetSetting("IgnoreFolders").GetValue<IgnoreFoldersType>())
                {
                    SettingProvider.Instance.GetSetting("IgnoreFolders").SetValue<IgnoreFoldersType>(value);
                    SavePreset(null);
                    NotifyPropertyChanged(nameof(IgnoreFoldersType));
                    NotifyPropertyChanged(nameof(OrganizeValuesAreDefault));
                }
            }
        }
        /// <summary>
        /// Rename pattern kept in the preset or under Rename/Pattern. The setter first strips
        /// characters forbidden in file names and then applies WorkFlowHelper.CleanupPattern, so
        /// what is stored can differ from what was typed.
        /// </summary>
        public string RenamePattern
        {
            get
            {
                return !WorkFlowProvider.Instance.PresetsUsed ?
                    SettingProvider.Instance.GetSetting("Rename").GetValue<string>("Pattern") :
                    m_WorkFlowCopy.RenamePattern;
            }
            set
            {
                value = WorkFlowHelper.CleanupPattern(CharacterFormatting.RemoveForbiddenFileCharacters(value, true));

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != m_WorkFlowCopy.RenamePattern)
                    {
                        m_WorkFlowCopy.RenamePattern = value;
                        // A pattern that is exactly the file-name variable, in any letter case, is
                        // reset by a nested assignment: the value equal to VAR_FILENAME is stored,
                        // this check matches, the nested call cleans and stores the empty value,
                        // saves and notifies, and then the outer call saves and notifies once
                        // more.
                        if (RenamePattern.Equals(SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase))
                        {
                            RenamePattern = string.Empty;
                        }
                        SavePreset(m_WorkFlowCopy);
                        NotifyPropertyChanged(nameof(RenamePattern));
                    }
                }
                else if (value != SettingProvider.Instance.GetSetting("Rename").GetValue<string>("Pattern"))
                {
                    SettingProvider.Instance.GetSetting("Rename").SetValue<string>(value, "Pattern");
                    if (RenamePattern.Equals(SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        RenamePattern = string.Empty;
                    }
                    SavePreset(null);
                    NotifyPropertyChanged(nameof(RenamePattern));
                    NotifyPropertyChanged(nameof(OrganizeValuesAreDefault));
                }
            }
        }
        /// <summary>
        /// Folder format kept in the preset or under FolderFormat/Pattern; the setter strips
        /// characters forbidden in folder names before CleanupPattern.
        /// </summary>
        public string FolderFormat
        {
            get
            {
                return !WorkFlowProvider.Instance.PresetsUsed ?
                    SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Pattern") :
                    m_WorkFlowCopy.FolderFormat;
            }
            set
            {
                value = WorkFlowHelper.CleanupPattern(CharacterFormatting.RemoveForbiddenFolderCharacters(value, true));

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != m_WorkFlowCopy.FolderFormat)
                    {
                        m_WorkFlowCopy.FolderFormat = value;
                        // Same rule as in RenamePattern, here for a format that is exactly the
                        // source-name variable: a nested assignment turns it into an empty format.
                        if (FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase))
                        {
                            FolderFormat = string.Empty;
                        }
                        SavePreset(m_WorkFlowCopy);
                        NotifyPropertyChanged(nameof(FolderFormat));
                    }
                }
                else if (value != SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Pattern"))
                {
                    SettingProvider.Instance.GetSetting("FolderFormat").SetValue<string>(value, "Pattern");
                    if (FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        FolderFormat = string.Empty;
                    }
                    SavePreset(null);
                    NotifyPropertyChanged(nameof(FolderFormat));
                    NotifyPropertyChanged(nameof(OrganizeValuesAreDefault));
                }
            }
        }
        /// <summary>
        /// Starting value of the counter, kept as zero-padded digits in the preset or under
        /// FolderFormat/Incrementer. Input is normalized first, then stored, and PropertyChanged is
        /// raised even when nothing changed, so bindings re-read the normalized text.
        /// </summary>
        public string Incrementer
        {
            get
            {
                return !WorkFlowProvider.Instance.PresetsUsed ?
                    SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Incrementer") :
                    m_WorkFlowCopy.Incrementer;
            }
            set
            {
                // Empty input resets to 1, padded to the width of the current value but to at
                // least three digits: with the current value 0042 this gives 0001, with 07 or no
                // value it gives 001.
                if (string.IsNullOrEmpty(value))
                {
                    value = 1.ToString("D" + Math.Max(3, Incrementer?.Length ?? 3));
                }
                else if (value.IsNumeric())
                {
                    // A numeric zero such as 000 is treated like empty input and becomes 1 at the
                    // current width.
                    if (Convert.ToInt64(value) == 0)
                    {
                        value = 1.ToString("D" + Math.Max(3, Incrementer?.Length ?? 3));
                    }
                    else
                    {
                        // Other numbers are padded on the left to three digits: 7 becomes 007,
                        // while 12345 keeps all five because PadLeft never shortens.
                        value = value.PadLeft(3, '0');
                    }
                }
                else
                {
                    // Non-numeric input is rejected by falling back to the current value.
                    value = Incrementer;
                }

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != m_WorkFlowCopy.Incrementer)
                    {
                        m_WorkFlowCopy.Incrementer = value;

                        // The counter is also copied into the preset's source-review counter field
                        // when there is one. The preset is saved either way.
                        var reviewCollection = m_WorkFlowCopy.SourceReview;

                        // FirstOrDefault gives null when no review field holds the source-counter
                        // variable, and the null-conditional skips the lookup when the preset has
                        // no SourceReview.
                        var counterField = reviewCollection?.Fields.FirstOrDefault(field => field.Variable == SettingProvider.Instance.VAR_SOURCECOUNTER);
                        if (counterField != null)
                        {
                            counterField.SetValue(value);
                        }

                        SavePreset(m_WorkFlowCopy);
                    }
                }
                else if (value != SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Incrementer"))
                {
                    SettingProvider.Instance.GetSetting("FolderFormat").SetValue<string>(value, "Incrementer");
                    SavePreset(null);
                }

                NotifyPropertyChanged(nameof(Incrementer));
            }
        }
        /// <summary>
        /// Label pattern kept in the preset or under Label/Pattern. Only
        /// WorkFlowHelper.CleanupPattern is applied; no characters are stripped and no lone
        /// variable is reset, unlike RenamePattern and FolderFormat.
        /// </summary>
        public string LabelPattern
        {
            get
            {
                return !WorkFlowProvider.Instance.PresetsUsed ?
                    SettingProvider.Instance.GetSetting("Label").GetValue<string>("Pattern") :
                    m_WorkFlowCopy.LabelPattern;
            }
            set
            {
                value = WorkFlowHelper.CleanupPattern(value);

                if (WorkFlowProvider.Instance.PresetsUsed)
                {
                    if (value != m_WorkFlowCopy.LabelPattern)
                    {
                        m_WorkFlowCopy.LabelPattern = value;
                        SavePreset(m_WorkFlowCopy);
                        NotifyPropertyChanged(nameof(LabelPattern));
                    }
                }
                else if (value != SettingProvider.Instance.GetSetting("Label").GetValue<string>("Pattern"))
                {
                    SettingProvider.Instance.GetSetting("Label").SetValue<string>(value, "Pattern");
                    SavePreset(null);
                    NotifyPropertyChanged(nameof(LabelPattern));
                    NotifyPropertyChanged(nameof(OrganizeValuesAreDefault));
                }
            }
        }

        /// <summary>
        /// Any change to the provider's preset collection rebuilds the combo box items.
        /// </summary>
        private void Presets_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            PopulatePresetOptions();
        }

        /// <summary>
        /// Rebuilds the preset combo box from the provider's preset names and reselects the
        /// provider's current preset, falling back to the first item. It then runs
        /// PresetSelection_SelectionChanged directly so the selection is applied even when the
        /// combo box raised no event.
        /// </summary>
        public void PopulatePresetOptions()
        {
            var presetOptions = new List<string>();

            presetOptions.AddRange(WorkFlowProvider.Instance.Presets.Select(wfc => wfc.Name));

            // With no presets the list stays empty, without action entries, and the organize
            // fields are reloaded through SetWorkFlow.
            if (presetOptions.Count == 0)
            {
                SetWorkFlow();
            }
            else
            {
                // The action entries must stay last and in this order: the selection handler
                // identifies New, Duplicate and Manage as the third-last, second-last and last
                // item. The same separator marker string appears in the report location list.
                presetOptions.Add("ALVATRO-Separator");
                presetOptions.Add(Hedge.SettingsOrganizeNewPreset);
                presetOptions.Add(Hedge.SettingsOrganizeDuplicatePreset);
                presetOptions.Add(Hedge.SettingsOrganizeManagePresets);
            }

            PresetOptions = presetOptions;

            var currentPreset = WorkFlowProvider.Instance.SelectedPreset.Name;
            if (PresetOptions.Contains(currentPreset))
            {
                PresetSelection.SelectedItem = currentPreset;
            }
            else
            {
                PresetSelection.SelectedIndex = 0;
            }
            // Called by hand with null arguments; the handler reads only PresetSelection, never
            // its parameters.
            PresetSelection_SelectionChanged(PresetSelection, null);
        }

        /// <summary>
        /// Dispatches the chosen combo box entry. The three action entries at the end run their
        /// action and then move the selection back to a real preset name; any other entry is handed
        /// to the provider as a preset name. With an empty item list nothing happens.
        /// </summary>
        private void PresetSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PresetSelection.Items.Count > 0)
            {
                // Example: with presets A and B the items are A, B, separator, New, Duplicate,
                // Manage; Count is 6, so New is index 3, Duplicate 4 and Manage 5.
                if (PresetSelection.SelectedIndex == PresetSelection.Items.Count - 3)
                {
                    //New Preset
                    var savedPresetName = SavePreset(WorkFlowProvider.GetDefaultWorkFlows().First(wf => wf is WorkFlowCopy) as WorkFlowCopy, true);
                    // New preset: the first default workflow that is a WorkFlowCopy is saved under
                    // a name the user enters. When the prompt is cancelled SavePreset returns null
                    // and the selection returns to the preset name stored in the SessionVariable
                    // setting.
                    PresetSelection.SelectedItem = !string.IsNullOrEmpty(savedPresetName) ? savedPresetName : SettingProvider.Instance.GetSetting("SessionVariable").GetValue<string>("SelectedPreset");
                }
                else if (PresetSelection.SelectedIndex == PresetSelection.Items.Count - 2)
                {
                    //Duplicate Preset
                    var presetCopy = m_WorkFlowCopy.DeepCopy();
                    // Duplicate: the deep copy of the current preset gets the localized copy
                    // suffix appended to its name, which becomes the initial text of the name
                    // prompt.
                    presetCopy.Name += Hedge.SettingsOrganizePresetCopy;
                    var savedPresetName = SavePreset(presetCopy, true);
                    PresetSelection.SelectedItem = !string.IsNullOrEmpty(savedPresetName) ? savedPresetName : SettingProvider.Instance.GetSetting("SessionVariable").GetValue<string>("SelectedPreset");
                }
                else if (PresetSelection.SelectedIndex == PresetSelection.Items.Count - 1)
                {
                    //Manage Presets
                    FileFolderHelper.ShowFileOrFolderInExplorer(Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, "Presets"));
                    // Manage: opens the Presets folder under the application data folder in
                    // Explorer and restores the previous selection, since the entry is an action
                    // rather than a preset.
                    PresetSelection.SelectedItem = SettingProvider.Instance.GetSetting("SessionVariable").GetValue<string>("SelectedPreset");
                }
                else
                {
                    if (PresetSelection.SelectedItem != null)
                    {
                        WorkFlowProvider.Instance.SelectPreset(PresetSelection.SelectedItem.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Loads the provider's selected preset into m_WorkFlowCopy and raises PropertyChanged for
        /// the seven organize properties so bindings re-read them from the right source. Called at
        /// construction, on window activation, on provider selection changes, from RefreshWorkflow
        /// and when the preset list is empty.
        /// </summary>
        private void SetWorkFlow()
        {
            m_WorkFlowCopy = WorkFlowProvider.Instance.SelectedPreset;
            // Organize fields are disabled only when the preset has a SourceReview whose
            // AlwaysShow is true; a missing SourceReview leaves them enabled.
            OrganizeFieldsEnabled = m_WorkFlowCopy.SourceReview == null || m_WorkFlowCopy.SourceReview.AlwaysShow == false;
            NotifyPropertyChanged(nameof(FileFilterType));
            NotifyPropertyChanged(nameof(ExtensionsFilter));
            NotifyPropertyChanged(nameof(IgnoreFoldersType));
            NotifyPropertyChanged(nameof(LabelPattern));
            NotifyPropertyChanged(nameof(RenamePattern));
            NotifyPropertyChanged(nameof(FolderFormat));
            NotifyPropertyChanged(nameof(Incrementer));
        }

        /// <summary>
        /// Saves the current organize values as a named preset. In global mode PresetsUsed is
        /// false, so the getters still read the global keys, and those values are copied into
        /// m_WorkFlowCopy before the name prompt.
        /// </summary>
        private void SaveAsPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!WorkFlowProvider.Instance.PresetsUsed)
            {
                m_WorkFlowCopy.FilterRules = FilterRuleHelper.ToFilterRules(ExtensionsFilter, FileFilterType);
                m_WorkFlowCopy.IgnoreFoldersType = IgnoreFoldersType;
                m_WorkFlowCopy.RenamePattern = RenamePattern;
                m_WorkFlowCopy.FolderFormat = FolderFormat;
                m_WorkFlowCopy.Incrementer = Incrementer;
                m_WorkFlowCopy.LabelPattern = LabelPattern;
            }

            // SavePreset returns null when the name prompt is cancelled or left empty; only a
            // successful save reaches the deletions.
            var presetWasSaved = !string.IsNullOrEmpty(SavePreset(m_WorkFlowCopy, true));
            if (presetWasSaved)
            {
                // After a successful save the global organize keys are deleted, so these values
                // are then held only by the new preset.
                SettingProvider.Instance.GetSetting("Filter").DeleteValue("Rules");
                SettingProvider.Instance.GetSetting("Rename").DeleteValue("Pattern");
                SettingProvider.Instance.GetSetting("FolderFormat").DeleteValue("Pattern");
                SettingProvider.Instance.GetSetting("FolderFormat").DeleteValue("Incrementer");
                SettingProvider.Instance.GetSetting("IgnoreFolders").DeleteValue();
                SettingProvider.Instance.GetSetting("Label").DeleteValue("Pattern");
            }
        }

        /// <summary>
        /// With newPreset the user is asked for a name. Forbidden file characters are stripped
        /// while typing, existing preset names are rejected, and the result is trimmed; an empty
        /// answer saves nothing and returns null. Otherwise returns workFlowCopy.Name. For a
        /// null workFlowCopy it only calls SelectPreset() and returns null.
        /// </summary>
        private string SavePreset(WorkFlowCopy workFlowCopy, bool newPreset = false)
        {
            if (workFlowCopy != null)
            {
                if (newPreset)
                {
                    var presetNameRule = new PresetNameValidationRule(new List<string>(WorkFlowProvider.Instance.Presets.Select(op => op.Name)));

                    // The prompt starts with the preset's current name, so Duplicate offers the
                    // suffixed name and New the default workflow's name.
                    var workFlowName = InputDialog.ShowDialog(this,
                    title: Hedge.SettingsOrganizeSavePreset,
                    message: String.Empty,
                    okLabel: Hedge.AlertSave,
                    cancelLabel: Hedge.AlertCancel,
                    validator: presetNameRule,
                    validationDescription: Hedge.PresetNameValidationDescription,
                    initialValue: workFlowCopy.Name,
                    cueBannerText: Hedge.CueBannerName,
                    textFilter: name => CharacterFormatting.RemoveForbiddenFileCharacters(name, false));

                    if (!string.IsNullOrEmpty(workFlowName))
                    {
                        workFlowCopy.Name = workFlowName.Trim();
                        WorkFlowProvider.Instance.SaveWorkFlow(workFlowCopy);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    WorkFlowProvider.Instance.SaveWorkFlow(workFlowCopy);
                }
                return workFlowCopy.Name;
            }
            else
            {
                WorkFlowProvider.Instance.SelectPreset();
                return null;
            }
        }

        /// <summary>
        /// Enter stores the typed extensions, which rebuilds the filter rules; Escape restores the
        /// text from the stored rules.
        /// </summary>
        private void Setting_ExtensionsFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                ExtensionsFilter = Setting_ExtensionsFilter.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                Setting_ExtensionsFilter.Text = ExtensionsFilter;
                ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// After every key except Enter the text is normalized by
        /// FilterRuleHelper.ValidateExtensionsString and the caret restored: a caret that was at
        /// the end stays at the new end even if normalization changed the length, otherwise it goes
        /// back to the same index.
        /// </summary>
        private void Setting_ExtensionsFilter_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                m_ExtensionsFilterCursorPosition = Setting_ExtensionsFilter.SelectionStart;
                m_ExtensionsFilterCursorAtEnd = m_ExtensionsFilterCursorPosition == Setting_ExtensionsFilter.Text.Length;

                Setting_ExtensionsFilter.Text = FilterRuleHelper.ValidateExtensionsString(Setting_ExtensionsFilter.Text);

                if (m_ExtensionsFilterCursorAtEnd)
                {
                    Setting_ExtensionsFilter.SelectionStart = Setting_ExtensionsFilter.Text.Length;
                }
                else
                {
                    Setting_ExtensionsFilter.SelectionStart = m_ExtensionsFilterCursorPosition;
                }
            }
        }

        /// <summary>
        /// Blocks typed text containing any character forbidden in file names before it reaches the
        /// rename box.
        /// </summary>
        private void Setting_RenamePattern_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.ContainsAny(StringComparison.InvariantCultureIgnoreCase, CharacterFormatting.ForbiddenFileCharacters))
            {
                //invalid character. dont allow it. do nothing.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Space is rejected at key level; the text input check below handles other non-digits.
        /// </summary>
        private void Setting_Incrementer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = e.Key == Key.Space;
        }

        /// <summary>
        /// Accepts typed text only when IsNumeric holds, so letters and punctuation never reach the
        /// incrementer box.
        /// </summary>
        private void Setting_Incrementer_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.IsNumeric();
        }

        private void Setting_Incrementer_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                Incrementer = Setting_Incrementer.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                Setting_Incrementer.Text = Incrementer;
                ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// Resets the counter to 1 while keeping the current width: 0042 becomes 0001, which the
        /// Incrementer setter keeps since it already has at least three digits.
        /// </summary>
        private void ResetIncrementer_Click(object sender, RoutedEventArgs e)
        {
            Incrementer = 1.ToString("D" + Math.Max(3, Incrementer?.Length ?? 3));
        }

        /// <summary>
        /// Switches to the General tab through the dispatcher queue, so the change happens after
        /// the current mouse event has been handled.
        /// </summary>
        private void GeneralSettingsLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => GeneralTab.IsSelected = true));
        }
        #endregion Organize

        #region Organize Tag

        /// <summary>
        /// User-defined tags stored as one string separated by pipes: {Cam}|{Reel} reads as two
        /// entries, and a missing or empty value reads as an empty list. The getter re-reads the
        /// store on every access and caches the raw string; the setter joins the list and writes
        /// only if the result differs from that cache.
        /// </summary>
        public List<string> CustomOrganizeTags
        {
            get
            {
                m_CustomOrganizeTags = SettingProvider.Instance.GetSetting("CustomOrganizeElements").GetValue<string>();

                if (!string.IsNullOrEmpty(m_CustomOrganizeTags))
                {
                    return m_CustomOrganizeTags.Split('|').ToList();
                }
                else
                {
                    return new List<string>();
                }
            }
            set
            {
                var organizeTagString = string.Join("|", value.ToArray());

                if (organizeTagString != m_CustomOrganizeTags)
                {
                    SettingProvider.Instance.GetSetting("CustomOrganizeElements").SetValue<string>(organizeTagString);

                    NotifyPropertyChanged(nameof(CustomOrganizeTags));
                }
            }
        }

        /// <summary>
        /// Rebuilds the tag list: the fixed default tags always come first in this order, followed
        /// by the custom tags in stored order. ItemsSource is reassigned each time.
        /// </summary>
        private void LoadOrganizeTags()
        {
            //First fixed values that cannot be deleted from the user

            //Source Name
            m_OrganizeTags.Clear();
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_SOURCENAME));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_SOURCECOUNTER));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_YEAR4));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_YEAR2));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_MONTH));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_DAY));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_HOUR));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_MINUTE));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_SECOND));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_NAME));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILECOUNTER));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_EXTENSION));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_YEAR4));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_YEAR2));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_MONTH));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_DAY));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_HOUR));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_MINUTE));
            m_OrganizeTags.Add(new DefaultOrganizeTag(SettingProvider.Instance.VAR_FILE_SECOND));

            //Read Custom Values
            foreach (var customOrganizeTag in CustomOrganizeTags)
            {
                // Custom tags become CustomOrganizeTag items, the type OrganizeTag_DeletionEvent
                // receives; the defaults above are DefaultOrganizeTag items.
                m_OrganizeTags.Add(new CustomOrganizeTag(customOrganizeTag));
            }

            OrganizeTagsItemsControl.ItemsSource = m_OrganizeTags;
        }

        /// <summary>
        /// Asks for a tag name, removing braces while the user types, then stores it wrapped in
        /// braces at the end of the custom list, so Scene becomes {Scene}. An empty or cancelled
        /// answer adds nothing.
        /// </summary>
        private void AddOrganizeTag_Click(object sender, RoutedEventArgs e)
        {
            var organizeTag = InputDialog.ShowDialog(this,
                title: Hedge.SettingsOrganizeTagCreationTitle,
                message: string.Empty,
                okLabel: Hedge.AlertCreate,
                cancelLabel: Hedge.AlertCancel,
                validator: null,
                validationDescription: null,
                initialValue: null,
                cueBannerText: null,
                textFilter: element => element.Replace("{", "").Replace("}", ""));

            if (!string.IsNullOrEmpty(organizeTag))
            {
                // Appending and then reloading places the new tag last, which is why the scroll
                // viewer is moved to its end.
                CustomOrganizeTags = CustomOrganizeTags.Concat(new[] { "{" + organizeTag + "}" }).ToList();
                LoadOrganizeTags();
                TagScrollViewer.ScrollToEnd();
            }
        }

        /// <summary>
        /// Removes every custom entry whose text equals the tag's variable, then rebuilds the list.
        /// </summary>
        private void OrganizeTag_DeletionEvent(object sender, CustomOrganizeTag organizeTag)
        {
            CustomOrganizeTags = CustomOrganizeTags.Where(tag => tag != organizeTag.Variable).ToList();
            LoadOrganizeTags();
        }

        /// <summary>
        /// Starts a tag drag while the left button is held. The tag's variable is packed under the
        /// OrganizeElement data format, which the drop targets read. Any nonzero movement since
        /// m_StartPoint starts the drag, and m_StartPoint is then updated to the current point.
        /// </summary>
        private void OrganizeTag_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var organizeTag = sender as ucOrganizeTag;
                var data = new DataObject();
                data.SetData("OrganizeElement", (organizeTag.DataContext as IOrganizeTag).Variable);

                var source = sender as UIElement;

                Point currentPoint = e.GetPosition(this);
                Vector diff = m_StartPoint - currentPoint;

                if (Math.Abs(diff.X) > 0 || Math.Abs(diff.Y) > 0)
                {
                    //Setting up Add Controller
                    m_Adorner = new UserControlAdorner(organizeTag as UIElement,
                                                       e.GetPosition(organizeTag as IInputElement),
                                                       0.9);

                    // The preview goes on the adorner layer of OrganizeTab, so it is drawn above
                    // that tab's content while the pointer moves.
                    var layer = AdornerLayer.GetAdornerLayer(OrganizeTab as Visual);
                    layer.Add(m_Adorner);

                    // DoDragDrop is queued on the dispatcher instead of running inside the mouse
                    // handler. It returns only when the drag ends, after which the preview is
                    // removed; a COMException from the drag is swallowed so the removal still
                    // runs.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            DragDrop.DoDragDrop(source as DependencyObject, data, DragDropEffects.Copy);
                        }
                        catch (COMException)
                        {
                            //nothing
                        }

                        layer.Remove(m_Adorner);
                    }));
                }
                m_StartPoint = currentPoint;
            }
        }

        /// <summary>
        /// Records the press point relative to the window, the same reference OrganizeTag_MouseMove
        /// uses.
        /// </summary>
        private void OrganizeTag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_StartPoint = e.GetPosition(this);
        }

        /// <summary>
        /// While a drag preview exists, moves it to the pointer, converted from screen coordinates
        /// into the dragged tag's coordinates, and marks the feedback handled.
        /// </summary>
        private void OrganizeTag_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (m_Adorner != null)
            {
                var organizeTag = sender as ucOrganizeTag;

                // PointFromScreen needs the tag to be connected to a presentation source; when it
                // is not, the position update is skipped.
                if (PresentationSource.FromVisual(organizeTag) != null)
                {
                    var currentPosition = organizeTag.PointFromScreen(MousePosition.GetMousePosition());
                    m_Adorner.UpdatePosition(currentPosition);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Drag enter and drag over both ask DropAllowed whether the dragged tag fits the label
        /// pattern, and leaving the box puts the arrow cursor back. The rename and folder boxes
        /// below repeat this with their own rules.
        /// </summary>
        private void Setting_LabelPattern_PreviewDragEnter(object sender, DragEventArgs e)
        {
            DropAllowed(e, IsOrganizeTagAllowedInLabelPattern);
        }

        private void Setting_LabelPattern_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropAllowed(e, IsOrganizeTagAllowedInLabelPattern);
        }

        private void Setting_LabelPattern_PreviewDragLeave(object sender, DragEventArgs e)
        {
            Mouse.SetCursor(Cursors.Arrow);
        }

        private void Setting_RenamePattern_PreviewDragEnter(object sender, DragEventArgs e)
        {
            DropAllowed(e, IsOrganizeTagAllowedInRenamePattern);
        }

        private void Setting_RenamePattern_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropAllowed(e, IsOrganizeTagAllowedInRenamePattern);
        }

        private void Setting_RenamePattern_PreviewDragLeave(object sender, DragEventArgs e)
        {
            Mouse.SetCursor(Cursors.Arrow);
        }

        private void Setting_FolderFormat_PreviewDragEnter(object sender, DragEventArgs e)
        {
            DropAllowed(e, IsOrganizeTagAllowedInFolderFormat);
        }

        private void Setting_FolderFormat_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropAllowed(e, IsOrganizeTagAllowedInFolderFormat);
        }

        private void Setting_FolderFormat_PreviewDragLeave(object sender, DragEventArgs e)
        {
            Mouse.SetCursor(Cursors.Arrow);
        }

        /// <summary>
        /// Decides the drop effect for a dragged tag. Data without the OrganizeElement format makes
        /// GetData return null and ToString throw, which is caught and leaves the drop refused.
        /// Refused means no effect and the No cursor, allowed means Copy and the arrow; either way
        /// the event is marked handled so the text box's own drag handling does not replace this
        /// result.
        /// </summary>
        private static void DropAllowed(DragEventArgs e, Func<string, bool> isOrganizeTagAllowed)
        {
            var isAllowed = false;

            // An event already handled earlier is left as it is.
            if (!e.Handled)
            {
                try
                {
                    string droppedData = e.Data.GetData("OrganizeElement").ToString();
                    isAllowed = isOrganizeTagAllowed(droppedData);
                }
                catch
                {
                }

                if (!isAllowed)
                {
                    e.Effects = DragDropEffects.None;
                    Mouse.SetCursor(Cursors.No);
                }
                else
                {
                    e.Effects = DragDropEffects.Copy;
                    Mouse.SetCursor(Cursors.Arrow);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Folder formats and rename patterns accept every tag.
        /// </summary>
        private bool IsOrganizeTagAllowedInFolderFormat(string organizeTag)
        {
            return true;
        }

        private bool IsOrganizeTagAllowedInRenamePattern(string organizeTag)
        {
            return true;
        }

        /// <summary>
        /// Label patterns refuse the file-level variables listed here: the file counter, file name,
        /// extension and the file date and time parts; source-level tags stay allowed.
        /// </summary>
        private bool IsOrganizeTagAllowedInLabelPattern(string organizeTag)
        {
            return !organizeTag.In(SettingProvider.Instance.VAR_FILECOUNTER,
                                   SettingProvider.Instance.VAR_FILENAME,
                                   SettingProvider.Instance.VAR_FILE_EXTENSION,
                                   SettingProvider.Instance.VAR_FILE_YEAR4,
                                   SettingProvider.Instance.VAR_FILE_YEAR2,
                                   SettingProvider.Instance.VAR_FILE_MONTH,
                                   SettingProvider.Instance.VAR_FILE_DAY,
                                   SettingProvider.Instance.VAR_FILE_HOUR,
                                   SettingProvider.Instance.VAR_FILE_MINUTE,
                                   SettingProvider.Instance.VAR_FILE_SECOND);
        }

        /// <summary>
        /// Each drop inserts the tag into the box and assigns the box's full text to the matching
        /// property, so that setter's cleanup and save run on the combined text.
        /// </summary>
        private void Setting_LabelPattern_Drop(object sender, DragEventArgs e)
        {
            LabelPattern = DropOrganizeTagInPattern(sender, e);
        }

        private void Setting_RenamePattern_Drop(object sender, DragEventArgs e)
        {
            RenamePattern = DropOrganizeTagInPattern(sender, e);
        }

        private void Setting_FolderFormat_Drop(object sender, DragEventArgs e)
        {
            FolderFormat = DropOrganizeTagInPattern(sender, e);
        }

        /// <summary>
        /// Inserts the dragged variable into the target OrganizeTagTextBox through InsertText and
        /// returns the box's whole text. Errors are logged, and the event is marked handled in the
        /// finally block so the default text drop does not also insert the data. If the event
        /// arrives already handled, the current text is returned unchanged.
        /// </summary>
        private string DropOrganizeTagInPattern(object sender, DragEventArgs e)
        {
            var sourceTextBox = sender as OrganizeTagTextBox;
            if (!e.Handled)
            {
                try
                {
                    string droppedData = e.Data.GetData("OrganizeElement").ToString();

                    sourceTextBox.InsertText(droppedData);
                }
                catch (Exception ex)
                {
                    m_Logger.ErrorFormat("On Drop exception: {0}", ex.Message);
                }
                finally
                {
                    e.Handled = true;
                }
            }

            return sourceTextBox.Text;
        }

        #endregion Organize Tags

        #region Cloud

        /// <summary>
        /// Each time the cloud tab becomes visible it gets a new CloudSettingsViewModel, so its
        /// values are read again; becoming hidden changes nothing. The S3 sub-panels keep the view
        /// models made in the constructor.
        /// </summary>
        private void CloudTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                CloudSettingsPanel.DataContext = new Settings.Cloud.CloudSettingsViewModel();
            }
        }

        #endregion

        #region Transfers

        /// <summary>
        /// A new TransfersSettingsViewModel is created whenever the transfers panel becomes
        /// visible, so its values are read again.
        /// </summary>
        private void Transfer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                TransfersSettingsPanel.DataContext = new Settings.Transfers.TransfersSettingsViewModel();
            }
        }

        #endregion

        #region License

        /// <summary>
        /// The license properties from here to ShowUpdateLimit are plain notifying fields: every
        /// assignment raises PropertyChanged, even with an unchanged value. The license information
        /// refresh after each license action fills them.
        /// </summary>
        public string FirstName
        {
            get
            {
                return m_FirstName;
            }
            set
            {
                m_FirstName = value;
                NotifyPropertyChanged(nameof(FirstName));
            }
        }
        public string LastName
        {
            get
            {
                return m_LastName;
            }
            set
            {
                m_LastName = value;
                NotifyPropertyChanged(nameof(LastName));
            }
        }
        public string Email
        {
            get
            {
                return m_Email;
            }
            set
            {
                m_Email = value;
                NotifyPropertyChanged(nameof(Email));
            }
        }
        public string LicenseType
        {
            get
            {
                return m_LicenseType;
            }
            set
            {
                m_LicenseType = value;
                NotifyPropertyChanged(nameof(LicenseType));
            }
        }
        public string UserName
        {
            get
            {
                return m_UserName;
            }
            set
            {
                m_UserName = value;
                NotifyPropertyChanged(nameof(UserName));
            }
        }
        public string ExpirationDate
        {
            get
            {
                return m_ExpirationDate;
            }
            set
            {
                m_ExpirationDate = value;
                NotifyPropertyChanged(nameof(ExpirationDate));
            }
        }
        public bool LicenseExpires
        {
            get
            {
                return m_LicenseExpires;
            }
            set
            {
                m_LicenseExpires = value;
                NotifyPropertyChanged(nameof(LicenseExpires));
            }
        }
        public int DaysUntilExpired
        {
            get
            {
                return m_DaysUntilExpired;
            }
            set
            {
                m_DaysUntilExpired = value;
                NotifyPropertyChanged(nameof(DaysUntilExpired));
            }
        }
        public string UpdatesUntil
        {
            get
            {
                return m_UpdatesUntil;
            }
            set
            {
                m_UpdatesUntil = value;
                NotifyPropertyChanged(nameof(UpdatesUntil));
            }
        }
        public int DaysWithUpdates
        {
            get
            {
                return m_DaysWithUpdates;
            }
            set
            {
                m_DaysWithUpdates = value;
                NotifyPropertyChanged(nameof(DaysWithUpdates));
            }
        }
        public int DaysInTrial
        {
            get => m_DaysInTrial;
            set
            {
                m_DaysInTrial = value;
                NotifyPropertyChanged(nameof(DaysInTrial));
            }
        }
        public bool ShowUpdateLimit
        {
            get
            {
                return m_ShowUpdateLimit;
            }
            set
            {
                m_ShowUpdateLimit = value;
                NotifyPropertyChanged(nameof(ShowUpdateLimit));
            }
        }

        public string LimeProcessStateDescription
        {
            get => m_LimeProcessStateDescription;
            set
            {
                m_LimeProcessStateDescription = value;
                NotifyPropertyChanged(nameof(LimeProcessStateDescription));
            }
        }

        /// <summary>
        /// Changes are applied only when the state differs, and a new state also refreshes
        /// LimeProcessStateDescription from the enum value's description.
        /// </summary>
        public LimeProcessState LimeProcessState
        {
            get => m_LimeProcessState;
            set
            {
                if (value != m_LimeProcessState)
                {
                    m_LimeProcessState = value;
                    NotifyPropertyChanged(nameof(LimeProcessState));
                    LimeProcessStateDescription = EnumHelper.GetEnumDescription(m_LimeProcessState);
                }
            }
        }

        /// <summary>
        /// Shows the trial request onboarding with this dialog as owner, then refreshes the license
        /// properties so a newly granted trial is shown.
        /// </summary>
        private void RequestTrialMailButton_Click(object sender, RoutedEventArgs e)
        {
            Onboarding.OnboardingLogic.ShowOnboardingTrialRequest(this);
            SetLicenseInformation();
        }

        /// <summary>
        /// Opens the default mail handler through a mailto URI with a prepared subject and body.
        /// </summary>
        private void RequestTrialExtensionButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("mailto:support@vendor.example?subject=Trial extension&body=Hi guys!%0D%0A%0D%0ACan I get a trial extension please? My very very very good reason for not buying a license yet is%0D%0AA. my mom did not give me any allowance this week:(%0D%0AB. I spent all my money on sweets and candy:)%0D%0AC. Other, namely:%0D%0A%0D%0A");
        }
        private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            await ActivateLicense(string.Empty);
        }

        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            await DeactivateLicense(true);
        }

        /// <summary>
        /// The purchase, extension, activation and upgrade buttons only open web pages; the last
        /// three build the address from STORE_HOME and the product key of the current license.
        /// </summary>
        private void BuyLicense_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/get-a-license");
        }

        private void ExtendLicense_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.STORE_HOME + "/products/hedge/licenses/" + LimeLMProvider.Instance.LicenseInformation.ProductKey);
        }

        private void AddActivations_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.STORE_HOME + "/products/hedge/licenses/" + LimeLMProvider.Instance.LicenseInformation.ProductKey + "/activations");
        }

        private void UpgradeToPro_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.STORE_HOME + "/products/hedge/licenses/" + LimeLMProvider.Instance.LicenseInformation.ProductKey + "/upgrades");
        }


        /// <summary>
        /// Requests a trial license by email. The process state shows RetrieveTrialKey while the
        /// provider works and returns to None; the license properties are then refreshed and an
        /// error dialog is queued if the provider reports an error.
        /// </summary>
        public async void RequestTrialLicense(string email)
        {
            LimeProcessState = LimeProcessState.RetrieveTrialKey;

            await LimeLMProvider.Instance.RequestTrial(email);

            LimeProcessState = LimeProcessState.None;
            SetLicenseInformation();
            ShowActivationErrorIfNeeded();
        }

        /// <summary>
        /// Deactivates the license, by default after confirmation. The dialog returns the integer
        /// of the pressed button: Deactivate is 1 and Cancel is 0, so only Deactivate, or
        /// showDialog false, reaches processDeactivation. Returns false when cancelled.
        /// </summary>
        public async Task<bool> DeactivateLicense(bool showDialog = true)
        {
            var deactivationSucceeded = false;

            // Pro licenses get their own confirmation text.
            var organizeDescription = LimeLMProvider.Instance.LicenseInformation.Pro ? Hedge.DeactivateDialogDescriptionPro : Hedge.DeactivateDialogDescription;

            if (!showDialog || 1 == AlertDialog.ShowCustomDialog(this,
                                                                             Hedge.DeactivateDialogTitle,
                                                                             organizeDescription,
                                                                             new[] { new Tuple<string, bool, int>(Hedge.DeactivateDialogDeactivateButton, false, 1), new Tuple<string, bool, int>(Hedge.AlertCancel, true, 0) }))
            {
                deactivationSucceeded = await processDeactivation(deactivationSucceeded);
            }

            return deactivationSucceeded;
        }

        /// <summary>
        /// The incoming flag is overwritten by the provider's result, so its value plays no role.
        /// The state shows Deactivate during the call and then None, after which the license
        /// properties are refreshed and any error is reported.
        /// </summary>
        private async Task<bool> processDeactivation(bool deactivationSucceeded)
        {
            LimeProcessState = LimeProcessState.Deactivate;

            deactivationSucceeded = await LimeLMProvider.Instance.DeactivateLicense(true);

            LimeProcessState = LimeProcessState.None;
            SetLicenseInformation();
            ShowActivationErrorIfNeeded();
            return deactivationSucceeded;
        }

        /// <summary>
        /// Maps the provider's last license error to a localized title and description and queues
        /// the matching dialog on the dispatcher. Offline offers a link to the activation
        /// documentation, ActivationsUsedUp goes through the floating-license check below, and
        /// every other error shows a plain alert. An error value without a case keeps empty texts;
        /// key is used only to build store addresses in the used-up path.
        /// </summary>
        private async void ShowActivationErrorIfNeeded(string key = null)
        {
            if (LimeLMProvider.Instance.LicenseInformation.Error != LimeError.None)
            {
                var title = string.Empty;
                var description = String.Empty;
                switch (LimeLMProvider.Instance.LicenseInformation.Error)
                {
                    case LimeError.TrialNotAvailable:
                        title = Hedge.LicenseTrialActivationError;
                        description = Hedge.LicenseErrorNotEligible;
                        break;
                    case LimeError.KeyIncorrect:
                        title = Hedge.LicenseInvalidKey;
                        description = Hedge.LicenseErrorInvalidKey;
                        break;
                    case LimeError.Invalid:
                        title = Hedge.LicenseInvalidKey;
                        description = Hedge.LicenseErrorInvalidKey;
                        break;
                    case LimeError.Expired:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorExpired;
                        break;
                    case LimeError.Blocked:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorBlocked;
                        break;
                    case LimeError.MachineCodeMatch:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorAlreadyActivated;
                        break;
                    case LimeError.ActivationsUsedUp:
                        title = Hedge.LicenseNoActivationLeftError;
                        description = Hedge.LicenseErrorNoActivationsLeft;
                        break;
                    case LimeError.GeneralProjectToProFail:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorActivateProjectLicenseFailed;
                        break;
                    case LimeError.GeneralError:
                        title = Hedge.LicenseGeneralError;
                        description = Hedge.LicenseErrorGeneral;
                        break;
                    case LimeError.LimeApiError:
                        title = Hedge.LicenseActivationError;
                        description = LimeLMProvider.Instance.LicenseInformation.LimeErrorDescription;
                        break;
                    case LimeError.Offline:
                        title = Hedge.LicenseOfflineError;
                        description = Hedge.LicenseErrorOffline;
                        break;
                }

                // For Offline, button 1 is More info and opens the activation documentation; OK
                // returns 0 and does nothing.
                if (LimeLMProvider.Instance.LicenseInformation.Error == LimeError.Offline)
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (AlertDialog.ShowCustomDialog(this, title, description, new[] { new Tuple<string, bool, int>(Hedge.AlertMoreInfo, false, 1), new Tuple<string, bool, int>(Hedge.AlertOk, true, 0) }) == 1)
                        {
                            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/activation");
                        }
                    }));
                }
                else if (LimeLMProvider.Instance.LicenseInformation.Error == LimeError.ActivationsUsedUp)
                {
                    // The state shows FloatingCheck until the queued action finishes; that action
                    // sets it back to None at its end in every path.
                    LimeProcessState = LimeProcessState.FloatingCheck;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // canActivate starts from the floating-license feature flag and is
                        // replaced by RetrieveHLMLicense's result only when the flag is on.
                        var canActivate = SettingProvider.Instance.Feature_FloatingLicenses;
                        if (canActivate) canActivate = await LimeLMProvider.Instance.RetrieveHLMLicense(false);

                        // With a single-activation license, a dialog appears only when that
                        // activation is in use; otherwise this path shows nothing.
                        if (canActivate && LimeLMProvider.Instance.HasSingleActivation)
                        {
                            if (LimeLMProvider.Instance.ActivationsInUse)
                            {
                                switch (AlertDialog.ShowCustomDialog(this, Hedge.SoftActivationAlertTitle, Hedge.SoftActivationAlertDescription, new[] { new Tuple<string, bool, int>(Hedge.SoftActivationAlertButtonMoveHere, true, 0), new Tuple<string, bool, int>(Hedge.SoftActivationAlertButtonAddActivations, true, 1), new Tuple<string, bool, int>(Hedge.AlertCancel, false, 2) }))
                                {
                                    case 0:
                                        // Move here: all activations are removed, and only when
                                        // that succeeds is activation retried with the same key.
                                        var activationRemovedSuccessfully = await LimeLMProvider.Instance.RemoveAllActivations();
                                        if (activationRemovedSuccessfully)
                                        {
                                            await ActivateLicense(key);
                                        }
                                        break;
                                    case 1:
                                        BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.STORE_HOME + "/products/hedge/licenses/" + key + "/activations");
                                        // Opening the activations page and cancelling both tell
                                        // the provider to ignore the pending soft activation.
                                        LimeLMProvider.Instance.IgnorePendingSoftActivation();
                                        break;
                                    case 2:
                                        LimeLMProvider.Instance.IgnorePendingSoftActivation();
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Without floating activation the standard dialog offers three
                            // results: 2 opens the license manager login, 1 the activations page
                            // for the key, 0 cancels. A null login address is replaced by an empty
                            // string.
                            var actions = new[] { new Tuple<string, bool, int>(Hedge.AlertManageActivations, false, 2), new Tuple<string, bool, int>(Hedge.AlertAddActivations, false, 1), new Tuple<string, bool, int>(Hedge.AlertCancel, true, 0) };

                            switch (AlertDialog.ShowCustomDialog(this, title, description, actions))
                            {
                                case 1:
                                    BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.STORE_HOME + "/products/hedge/licenses/" + key + "/activations");
                                    break;
                                case 2:
                                    BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.LICENSE_MANAGER_LOGIN ?? string.Empty);
                                    break;
                                case 0:
                                    break;
                            }
                        }

                        LimeProcessState = LimeProcessState.None;
                    }));
                }
                else
                {
                    // Every other error shows a plain alert with the mapped title and description.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AlertDialog.ShowDialog(this, title, description);
                    }));
                }
            }
        }
        #endregion License

        #region Integrations

        #region Foolcat
        /// <summary>
        /// Looked up once per dialog instance and cached in m_FoolcatInstallLocation; a missing
        /// setting or a path with no file becomes an empty string, which FoolcatInstalled treats as
        /// not installed. A later change on disk is not seen while the dialog stays open.
        /// </summary>
        public string FoolcatInstallLocation
        {
            get
            {
                if (m_FoolcatInstallLocation == null)
                {
                    m_FoolcatInstallLocation = SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("InstallLocation");

                    if (m_FoolcatInstallLocation == null || !File.Exists(m_FoolcatInstallLocation))
                    {
                        m_FoolcatInstallLocation = string.Empty;
                    }
                }

                return m_FoolcatInstallLocation;
            }
        }
        public bool FoolcatInstalled => FoolcatInstallLocation != string.Empty;
        public bool FoolcatEnabled
        {
            get => SettingProvider.Instance.GetSetting("Foolcat").GetValue<bool>("Enabled");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Foolcat").GetValue<bool>("Enabled"))
                {
                    SettingProvider.Instance.GetSetting("Foolcat").SetValue<bool>(value, "Enabled");
                    NotifyPropertyChanged(nameof(FoolcatEnabled));
                }
            }
        }

        public string FoolcatDestinations
        {
            get => SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("Destinations");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("Destinations"))
                {
                    SettingProvider.Instance.GetSetting("Foolcat").SetValue<string>(value, "Destinations");
                    NotifyPropertyChanged(nameof(FoolcatDestinations));
                }
            }
        }
        private void FoolcatDestinations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                FoolcatDestinations = txtFoolcatDestinations.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtFoolcatDestinations.Text = FoolcatDestinations;
                ClearKeyboardFocus();
            }
        }
        public string FoolcatReportLocation
        {
            get => SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportLocation");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportLocation"))
                {
                    SettingProvider.Instance.GetSetting("Foolcat").SetValue<string>(value, "ReportLocation");
                    NotifyPropertyChanged(nameof(FoolcatReportLocation));
                }
            }
        }

        /// <summary>
        /// An empty or null name deletes the ReportName key rather than storing an empty string.
        /// </summary>
        public string FoolcatReportName
        {
            get => SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportName");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportName"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.GetSetting("Foolcat").DeleteValue("ReportName");
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("Foolcat").SetValue<string>(value, "ReportName");
                    }

                    NotifyPropertyChanged(nameof(FoolcatReportName));
                }
            }
        }
        private void FoolcatReportName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                FoolcatReportName = txtFoolcatReportName.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtFoolcatReportName.Text = FoolcatReportName;
                ClearKeyboardFocus();
            }
        }
        public string FoolcatReportDescription
        {
            get => SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportDescription");

            set
            {
                if (value != SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportDescription"))
                {
                    SettingProvider.Instance.GetSetting("Foolcat").SetValue<string>(value, "ReportDescription");
                    NotifyPropertyChanged(nameof(FoolcatReportDescription));
                }
            }
        }
        private void FoolcatReportDescription_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                FoolcatReportDescription = txtFoolcatReportDescription.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtFoolcatReportDescription.Text = FoolcatReportDescription;
                ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// Compared by reference, so any newly built list notifies even when its items equal the
        /// old ones.
        /// </summary>
        public List<string> FoolcatReportOptions
        {
            get
            {
                return m_FoolcatReportOptions;
            }
            set
            {
                if (value != m_FoolcatReportOptions)
                {
                    m_FoolcatReportOptions = value;
                    NotifyPropertyChanged(nameof(FoolcatReportOptions));
                }
            }
        }

        /// <summary>
        /// When installed, launches the app through its registered URI scheme at its preferences;
        /// otherwise opens the download page in the browser.
        /// </summary>
        private void OpenOrGetFoolcat_Click(object sender, RoutedEventArgs e)
        {
            if (FoolcatInstalled)
            {
                Process.Start("foolcat://preferences");
            }
            else
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/foolcat");
            }
        }

        /// <summary>
        /// The report location list has two layouts: with a stored location it is folder name, on
        /// destination, separator, browse (4 items); without one it is on destination, separator,
        /// browse (3 items). The checks below find the on-destination and browse entries from these
        /// counts, and the selection goes back to index 0 at the end so the list shows its first
        /// entry.
        /// </summary>
        private void FoolcatReportLocations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // if it's the first option or it only has three option, clear the cue banner
            if ((FoolcatReportLocations.SelectedIndex == 0 && FoolcatReportLocations.Items.Count == 3) ||
                (FoolcatReportLocations.SelectedIndex == 1 && FoolcatReportLocations.Items.Count == 4))
            {
                // Choosing on destination deletes the stored location and rebuilds the list in its
                // three-item layout.
                SettingProvider.Instance.GetSetting("Foolcat").DeleteValue("ReportLocation");
                PopulateFoolcatReportLocations(null);

            }
            else if (FoolcatReportLocations.SelectedIndex == FoolcatReportLocations.Items.Count - 1)
            {
                // Browse opens a folder picker starting at the stored location, and this.Activate
                // brings the settings window back to the front afterwards. Only a non-empty result
                // is stored, using its first path.
                var path = WpfDialogs.SelectItemsDialog(true, SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportLocation"), false, Dispatcher.CurrentDispatcher);
                this.Activate();
                if (path != null && path.Length > 0)
                {
                    SettingProvider.Instance.GetSetting("Foolcat").SetValue<string>(path[0], "ReportLocation");
                    PopulateFoolcatReportLocations(path[0]);
                }
            }

            // Reset Selection
            FoolcatReportLocations.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds the report location items: a stored location adds its last path segment as the
        /// first item with the full path as tooltip, so C:\Reports\Day1 shows Day1. The
        /// on-destination, separator and browse entries always follow, in the order
        /// FoolcatReportLocations_SelectionChanged counts on.
        /// </summary>
        private void PopulateFoolcatReportLocations(string reportLocation)
        {
            var options = new List<string>();

            if (!string.IsNullOrEmpty(reportLocation))
            {
                options.Add(reportLocation.Split(Path.DirectorySeparatorChar).Last());
                FoolcatReportLocations.ToolTip = reportLocation;
            }

            options.Add(Hedge.SettingsIntegrationFoolcatReportLocationOnDestination);
            options.Add("ALVATRO-Separator");
            options.Add(Hedge.SettingsIntegrationFoolcatBrowseReportLocation);
            FoolcatReportOptions = options;

            FoolcatReportLocations.SelectedIndex = 0;
        }

        #endregion

        #region Scratch
        /// <summary>
        /// Any stored InstallLocation counts as installed; no file check is made here, unlike
        /// FoolcatInstalled.
        /// </summary>
        public bool ScratchInstalled => SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("InstallLocation") != null;
        public bool ScratchEnabled
        {
            get => SettingProvider.Instance.GetSetting("Scratch").GetValue<bool>("Enabled");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Scratch").GetValue<bool>("Enabled"))
                {
                    SettingProvider.Instance.GetSetting("Scratch").SetValue<bool>(value, "Enabled");
                    NotifyPropertyChanged(nameof(ScratchEnabled));
                }
            }
        }

        public string ScratchDestinations
        {
            get => SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Destinations");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Destinations"))
                {
                    SettingProvider.Instance.GetSetting("Scratch").SetValue<string>(value, "Destinations");
                    NotifyPropertyChanged(nameof(ScratchDestinations));
                }
            }
        }
        private void ScratchDestinations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                ScratchDestinations = txtScratchDestinations.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtScratchDestinations.Text = ScratchDestinations;
                ClearKeyboardFocus();
            }
        }
        /// <summary>
        /// As with FoolcatReportName, empty input deletes the key; ScratchGroup and ScratchTimeline
        /// below do the same.
        /// </summary>
        public string ScratchExtensions
        {
            get => SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Extensions");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Extensions"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.GetSetting("Scratch").DeleteValue("Extensions");
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("Scratch").SetValue<string>(value, "Extensions");
                    }
                    NotifyPropertyChanged(nameof(ScratchExtensions));
                }
            }
        }

        private void ScratchExtensions_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                ScratchExtensions = txtScratchExtensions.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtScratchExtensions.Text = ScratchExtensions;
                ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// Same normalization and caret handling as Setting_ExtensionsFilter_KeyUp, for the Scratch
        /// extension box.
        /// </summary>
        private void ScratchExtensionMatch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                m_ScratchExtensionMatchCursorPosition = txtScratchExtensions.SelectionStart;
                m_ScratchExtensionMatchAtEnd = m_ScratchExtensionMatchCursorPosition == txtScratchExtensions.Text.Length;

                txtScratchExtensions.Text = FilterRuleHelper.ValidateExtensionsString(txtScratchExtensions.Text);

                if (m_ScratchExtensionMatchAtEnd)
                {
                    txtScratchExtensions.SelectionStart = txtScratchExtensions.Text.Length;
                }
                else
                {
                    txtScratchExtensions.SelectionStart = m_ScratchExtensionMatchCursorPosition;
                }
            }
        }
        public string ScratchProject
        {
            get => SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Project");

            set
            {
                if (value != SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Project"))
                {
                    SettingProvider.Instance.GetSetting("Scratch").SetValue<string>(value, "Project");
                    NotifyPropertyChanged(nameof(ScratchProject));
                }
            }
        }
        private void ScratchProject_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                ScratchProject = txtScratchProject.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtScratchProject.Text = ScratchProject;
                ClearKeyboardFocus();
            }
        }
        public string ScratchGroup
        {
            get => SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Group");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Group"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.GetSetting("Scratch").DeleteValue("Group");
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("Scratch").SetValue<string>(value, "Group");
                    }
                    NotifyPropertyChanged(nameof(ScratchGroup));
                }
            }
        }
        private void ScratchGroup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                ScratchGroup = txtScratchGroup.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtScratchGroup.Text = ScratchGroup;
                ClearKeyboardFocus();
            }
        }
        public string ScratchTimeline
        {
            get => SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Timeline");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("Timeline"))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SettingProvider.Instance.GetSetting("Scratch").DeleteValue("Timeline");
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("Scratch").SetValue<string>(value, "Timeline");
                    }
                    NotifyPropertyChanged(nameof(ScratchTimeline));
                }
            }
        }
        private void ScratchTimeline_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                ScratchTimeline = txtScratchTimeline.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtScratchTimeline.Text = ScratchTimeline;
                ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// A stored path with an existing file is started directly, a stored path with no file
        /// behind it does nothing, and with no stored path the download page opens.
        /// </summary>
        private void OpenOrGetScratch_Click(object sender, RoutedEventArgs e)
        {
            var installLocation = SettingProvider.Instance.GetSetting("Scratch").GetValue<string>("InstallLocation");
            if (!string.IsNullOrEmpty(installLocation))
            {
                if (File.Exists(installLocation))
                {
                    Process.Start(installLocation);
                }
            }
            else
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/external/scratch");
            }
        }

        private void ScratchLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/docs/scratch");
        }
        #endregion Scratch

        #region Iconik
        public bool IconikEnabled
        {
            get => SettingProvider.Instance.GetSetting("Iconik").GetValue<bool>("Enabled");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Iconik").GetValue<bool>("Enabled"))
                {
                    SettingProvider.Instance.GetSetting("Iconik").SetValue<bool>(value, "Enabled");
                    NotifyPropertyChanged(nameof(IconikEnabled));
                }
            }
        }
        public string IconikDestinations
        {
            get => SettingProvider.Instance.GetSetting("Iconik").GetValue<string>("Destinations");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Iconik").GetValue<string>("Destinations"))
                {
                    SettingProvider.Instance.GetSetting("Iconik").SetValue<string>(value, "Destinations");
                    NotifyPropertyChanged(nameof(IconikDestinations));
                }
            }
        }
        public string IconikExtensions
        {
            get => SettingProvider.Instance.GetSetting("Iconik").GetValue<string>("Extensions");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Iconik").GetValue<string>("Extensions"))
                {
                    SettingProvider.Instance.GetSetting("Iconik").SetValue<string>(value, "Extensions");
                    NotifyPropertyChanged(nameof(IconikExtensions));
                }
            }
        }
        /// <summary>
        /// Empty input deletes the Elements key; other input has any text between a closing brace
        /// and the next opening brace removed before storing. PropertyChanged is raised on every
        /// assignment.
        /// </summary>
        public string IconikElements
        {
            get => SettingProvider.Instance.GetSetting("Iconik").GetValue<string>("Elements");
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    SettingProvider.Instance.GetSetting("Iconik").DeleteValue("Elements");
                }
                else
                {
                    // The lookbehind and lookahead keep the braces themselves: {A} - {B} becomes
                    // {A}{B}, while text before the first brace or after the last one, as in
                    // x{A}y, is kept.
                    Regex regex = new Regex(@"(?<=\})[^{]*[^}]*(?=\{)");
                    value = regex.Replace(value, "");
                    SettingProvider.Instance.GetSetting("Iconik").SetValue<string>(value, "Elements");
                }
                NotifyPropertyChanged(nameof(IconikElements));
            }
        }

        private void IconikDestinations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                IconikDestinations = txtIconikDestinations.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtIconikDestinations.Text = IconikDestinations;
                ClearKeyboardFocus();
            }
        }

        private void IconikExtensions_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                IconikExtensions = txtIconikExtensions.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtIconikExtensions.Text = IconikExtensions;
                ClearKeyboardFocus();
            }
        }

        private void IconikExtensions_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                m_IconikExtensionsCursorPosition = txtIconikExtensions.SelectionStart;
                m_IconikExtensionsCursorAtEnd = m_IconikExtensionsCursorPosition == txtIconikExtensions.Text.Length;

                txtIconikExtensions.Text = FilterRuleHelper.ValidateExtensionsString(txtIconikExtensions.Text);

                if (m_IconikExtensionsCursorAtEnd)
                {
                    txtIconikExtensions.SelectionStart = txtIconikExtensions.Text.Length;
                }
                else
                {
                    txtIconikExtensions.SelectionStart = m_IconikExtensionsCursorPosition;
                }
            }
        }
        private void IconikElements_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                IconikElements = txtIconikElements.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtIconikElements.Text = IconikElements;
                ClearKeyboardFocus();
            }
        }
        private void IconikLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/docs/iconik");
        }
        #endregion Iconik

        #region RalleLor
        /// <summary>
        /// True only when the service state is ConnectionClosed; computed on each read, with no
        /// change notification from this class.
        /// </summary>
        public bool RallelorInError
        {
            get => ServiceState.ConnectionClosed == RalleLorProvider.Instance.ServiceState;
        }

        private void RallelorLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://docs.vendor.example/integrations/rallelor");
        }
        #endregion

        #region Explorer Extension
        /// <summary>
        /// The stored flag changes only on a real change, but installing or uninstalling the
        /// Explorer extension runs on every assignment, including re-assigning the current value.
        /// </summary>
        public bool ExplorerExtensionEnabled
        {
            get => SettingProvider.Instance.GetSetting("ExplorerExtension").GetValue<bool>("Enabled");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("ExplorerExtension").GetValue<bool>("Enabled"))
                {
                    SettingProvider.Instance.GetSetting("ExplorerExtension").SetValue<bool>(value, "Enabled");
                    NotifyPropertyChanged(nameof(ExplorerExtensionEnabled));
                }

                if (value)
                    ExplorerExtensionManager.Install("Hedge", "OffShoot.exe", "offshoot://");
                else
                    ExplorerExtensionManager.Uninstall();
            }
        }

        private void ExplorerExtensionLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/docs/finder-explorer-integration");
        }
        #endregion
        /// <summary>
        /// Skips collapsed integration tabs: when the selected tab is collapsed and another tab
        /// follows, the selection moves one forward. Setting SelectedIndex raises this handler
        /// again, so a run of collapsed tabs is passed one by one, while a collapsed last tab stays
        /// selected.
        /// </summary>
        private void IntegrationsTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tbc = sender as TabControl;
            if (tbc.SelectedIndex > -1 && (tbc.SelectedItem as TabItem).Visibility == Visibility.Collapsed && tbc.SelectedIndex + 1 < tbc.Items.Count)
            {
                e.Handled = true;
                tbc.SelectedIndex++;
            }
        }
        #endregion
        #region Scripting

#pragma warning disable CA1822 // Mark members as static
        /// <summary>
        /// A new ScriptingSettingsViewModel, given this dialog, is created whenever the scripting
        /// panel becomes visible.
        /// </summary>
        private void ScriptingTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
#pragma warning restore
        {
            if ((bool)e.NewValue)
            {
                ScriptingSettingsPanel.DataContext = new Settings.Scripting.ScriptingSettingsViewModel(this);
            }
        }

        #endregion

        #region Advanced
        /// <summary>
        /// The IOParameters flags below are read-through properties with the same write-on-change
        /// rule.
        /// </summary>
        public bool AsyncIORead
        {
            get
            {
                return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIORead");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIORead"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue<bool>(value, "AsyncIORead");
                    NotifyPropertyChanged(nameof(AsyncIORead));
                }
            }
        }

        public bool AsyncIOWrite
        {
            get
            {
                return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIOWrite");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIOWrite"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue<bool>(value, "AsyncIOWrite");
                    NotifyPropertyChanged(nameof(AsyncIOWrite));
                }
            }
        }

        public bool UseReadCache
        {
            get
            {
                return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("ReadCache");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("ReadCache"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue<bool>(value, "ReadCache");
                    NotifyPropertyChanged(nameof(UseReadCache));
                }
            }
        }

        public bool UseWriteCache
        {
            get
            {
                return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("WriteCache");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("WriteCache"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue<bool>(value, "WriteCache");
                    NotifyPropertyChanged(nameof(UseWriteCache));
                }
            }
        }

        public bool FlushImmediately
        {
            get
            {
                return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("FlushImmediately");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("FlushImmediately"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue<bool>(value, "FlushImmediately");
                    NotifyPropertyChanged(nameof(FlushImmediately));
                }
            }
        }

        /// <summary>
        /// Maps the buffer size combo box index to bytes: index 0 stores 0, and index n stores 2 to
        /// the power n + 19, so index 1 is 1 MiB (1,048,576), 2 is 2 MiB and 5 is 16 MiB.
        /// </summary>
        private void cbBufferSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((sender as ComboBox).SelectedIndex == 0)
            {
                BufferSize = 0;
            }
            else
            {
                BufferSize = (int)Math.Pow(2, (sender as ComboBox).SelectedIndex + 19);
            }
        }

        /// <summary>
        /// Accepts only multiples of 512 bytes, which includes 0; any other value, or an exception
        /// while storing, writes 16 MiB (16 * 1024 * 1024 = 16,777,216) instead. PropertyChanged is
        /// raised on every assignment, so bindings re-read the value actually stored.
        /// </summary>
        public int BufferSize
        {
            get
            {
                return SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("BufferSize");
            }
            set
            {
                try
                {
                    if (value % 512 == 0)
                    {
                        if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("BufferSize"))
                        {
                            SettingProvider.Instance.GetSetting("IOParameters").SetValue<int>(value, "BufferSize");
                        }
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("IOParameters").SetValue<int>(16 * 1024 * 1024, "BufferSize");
                    }
                }
                catch
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue<int>(16 * 1024 * 1024, "BufferSize");
                }

                NotifyPropertyChanged(nameof(BufferSize));
            }
        }

        /// <summary>
        /// Negative values, or an exception while storing, are replaced by 0; zero and positive
        /// values are stored when they differ. PropertyChanged is raised on every assignment.
        /// </summary>
        public int ThreadConcurrency
        {
            get
            {
                return SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("ThreadConcurrency");
            }
            set
            {
                try
                {
                    if (value >= 0)
                    {
                        if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("ThreadConcurrency"))
                        {
                            SettingProvider.Instance.GetSetting("IOParameters").SetValue<int>(value, "ThreadConcurrency");
                        }
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("IOParameters").SetValue<int>(0, "ThreadConcurrency");
                    }
                }
                catch
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue<int>(0, "ThreadConcurrency");
                }

                NotifyPropertyChanged(nameof(ThreadConcurrency));
            }
        }

        /// <summary>
        /// Turning file writing off also switches off write hashing, writing file attributes and
        /// verification and sets the hash type to None, each through its own setter so each
        /// notifies. Turning it on again restores none of them.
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
                    NotifyPropertyChanged(nameof(WriteFiles));

                    if (!value)
                    {
                        WriteHashing = false;
                        WriteFileAttributes = false;
                        Verification = false;
                        HashType = HashTypeEnum.None;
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
                    NotifyPropertyChanged(nameof(WriteFileAttributes));
                }
            }
        }

        public bool ReadHashing
        {
            get
            {
                return SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("ReadHashing");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("ReadHashing"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue<bool>(value, "ReadHashing");
                    NotifyPropertyChanged(nameof(ReadHashing));
                }
            }
        }

        public bool WriteHashing
        {
            get
            {
                return SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("WriteHashing");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("WriteHashing"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue<bool>(value, "WriteHashing");
                    NotifyPropertyChanged(nameof(WriteHashing));
                }
            }
        }

        public bool Verification
        {
            get
            {
                return SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("Verification");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("Verification"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue<bool>(value, "Verification");
                    NotifyPropertyChanged(nameof(Verification));
                }
            }
        }

        public HashTypeEnum HashType
        {
            get
            {
                return SettingProvider.Instance.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType");
            }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue<HashTypeEnum>(value, "HashType");
                    NotifyPropertyChanged(nameof(HashType));
                }
            }
        }
        /// <summary>
        /// Attached in SettingsDialog_Loaded after HashTypes has been set to the stored value, so
        /// only user picks reach the HashType setter.
        /// </summary>
        private void HashTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null && sender is ComboBox)
            {
                var comboBox = (ComboBox)sender;

                if (comboBox.SelectedItem is HashTypeEnum)
                {
                    HashType = (HashTypeEnum)comboBox.SelectedItem;
                }
            }
        }
        #endregion Advanced

        #region Connect
        /// <summary>
        /// Connect client id, shown as the pincode; null means no pincode has arrived yet, which
        /// ConnectEnabled uses to decide whether a client must be created.
        /// </summary>
        private string m_ConnectClientId;

        public string ConnectClientId
        {
            get => m_ConnectClientId;
            set
            {
                if (value != m_ConnectClientId)
                {
                    m_ConnectClientId = value;
                    NotifyPropertyChanged(nameof(ConnectClientId));
                }
            }
        }

        private bool m_ConnectProcessingRequest;

        public bool ConnectProcessingRequest
        {
            get => m_ConnectProcessingRequest;
            set
            {
                if (value != m_ConnectProcessingRequest)
                {
                    m_ConnectProcessingRequest = value;
                    NotifyPropertyChanged(nameof(ConnectProcessingRequest));
                }
            }
        }

        /// <summary>
        /// In-memory copy of the Connect/Enabled setting, brought in line with the store when the
        /// Connect tab's visibility changes.
        /// </summary>
        private bool m_ConnectEnabled;

        /// <summary>
        /// Runs on both showing and hiding; when the stored flag differs from the in-memory one,
        /// ConnectEnabled is assigned the stored value, which may create a client or clear the
        /// pincode.
        /// </summary>
        private void ConnectTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ConnectEnabled != SettingProvider.Instance.GetSetting("Connect").GetValue<bool>("Enabled"))
            {
                ConnectEnabled = SettingProvider.Instance.GetSetting("Connect").GetValue<bool>("Enabled");
                NotifyPropertyChanged(nameof(ConnectTab_IsVisibleChanged));
            }
        }

        /// <summary>
        /// The getter has side effects: while enabled with no client id, each read creates the
        /// Connect client from the stored client name and release type, the hardware GUID and the
        /// license product key, requests a pincode and shows the spinner. This repeats on each read
        /// until PincodeChangedEvent supplies an id.
        /// </summary>
        public bool ConnectEnabled
        {
            get
            {
                if (m_ConnectEnabled && ConnectClientId == null)
                {
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.CreateClient("Hedge", HedgeSettings.SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ClientName"), SystemInformation.GetHardWareInformation().Guid, LimeLM.LimeLMProvider.Instance.LicenseInformation.ProductKey, HedgeSettings.SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ReleaseType"));
                    ConnectController.Instance.GetPincode();
                    PincodeSpinnerVisibility = Visibility.Visible;
                }

                return m_ConnectEnabled;
            }
            set
            {
                // The setter creates a client the same way when value is true and no client id
                // exists; in every other case it clears the id and hides both the spinner and the
                // copy button. The Enabled setting is written only when value differs from the
                // in-memory flag.
                if (value && ConnectClientId == null)
                {
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.CreateClient("Hedge", HedgeSettings.SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ClientName"), SystemInformation.GetHardWareInformation().Guid, LimeLM.LimeLMProvider.Instance.LicenseInformation.ProductKey, HedgeSettings.SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ReleaseType"));
                    ConnectController.Instance.GetPincode();
                    PincodeSpinnerVisibility = Visibility.Visible;
                }
                else
                {
                    ConnectClientId = null;
                    CopyPincodeVisibility = Visibility.Collapsed;
                    PincodeSpinnerVisibility = Visibility.Collapsed;
                }

                if (value != m_ConnectEnabled)
                {
                    HedgeSettings.SettingProvider.Instance.GetSetting("Connect").SetValue<bool>(value, "Enabled");
                    m_ConnectEnabled = value;
                    NotifyPropertyChanged(nameof(ConnectEnabled));
                }
            }
        }

        /// <summary>
        /// An empty or null name that differs from the stored one deletes the ClientName key, and a
        /// non-empty different name is stored; in both cases the controller is updated with
        /// whatever the store now returns and PropertyChanged is raised. An unchanged name does
        /// nothing.
        /// </summary>
        public string ConnectClientName
        {
            get => HedgeSettings.SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ClientName");

            set
            {
                if (string.IsNullOrEmpty(value) && value != ConnectClientName)
                {
                    SettingProvider.Instance.GetSetting("Connect").DeleteValue("ClientName");
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.UpdateClient(SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ClientName"), true);
                    NotifyPropertyChanged(nameof(ConnectClientName));
                }
                else if (value != ConnectClientName)
                {
                    SettingProvider.Instance.GetSetting("Connect").SetValue<string>(value, "ClientName");
                    FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.UpdateClient(SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ClientName"), true);
                    NotifyPropertyChanged(nameof(ConnectClientName));
                }
            }
        }

        private void ClientName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                ConnectClientName = txtConnectClientName.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                txtConnectClientName.Text = ConnectClientName;
                ClearKeyboardFocus();
            }
        }

        /// <summary>
        /// Acts only when Connect is enabled in the store: clears the pincode, shows the spinner
        /// until a new pincode arrives through PincodeChangedEvent, revokes every subscriber's
        /// access and plays the hide animation on the confirmation label.
        /// </summary>
        private void RevokeAccess_Click(object sender, RoutedEventArgs e)
        {
            if (HedgeSettings.SettingProvider.Instance.GetSetting("Connect").GetValue<bool>("Enabled"))
            {
                ConnectClientId = null;
                PincodeSpinnerVisibility = Visibility.Visible;
                CopyPincodeVisibility = Visibility.Collapsed;

                FenleNex.Win.SharedDependencies.Connect.ConnectController.Instance.RevokeAllSubscribersAccess();
                (Resources["labelHideAnimation"] as Storyboard).Begin(txtConnectAccessRevoked);
            }
        }

        private void ConnectLearnMore_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/docs/connect");
        }

        private void OpenConnect_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.ConnectWebsite);
        }

        /// <summary>
        /// Copies the shown pincode as text to the clipboard and flashes the copied label with the
        /// same hide animation.
        /// </summary>
        private void CopyPincode_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetData(DataFormats.Text, (Object)txtConnectPincode.Text);
            (Resources["labelHideAnimation"] as Storyboard).Begin(txtConnectPincodeCopied);
        }

        /// <summary>
        /// A new pincode replaces the client id and swaps the spinner for the copy button; a null
        /// pincode value is ignored and the spinner stays visible.
        /// </summary>
        private void PincodeChangedEvent(object sender, EventArgs e)
        {
            if (ConnectController.Instance.Pincode.Value != null)
            {
                ConnectClientId = ConnectController.Instance.Pincode.Value.ToString();
                PincodeSpinnerVisibility = Visibility.Collapsed;
                CopyPincodeVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Both pincode indicators start collapsed, and their setters notify on every assignment.
        /// </summary>
        private Visibility m_PincodeSpinnerVisibility = Visibility.Collapsed;

        public Visibility PincodeSpinnerVisibility
        {
            get { return m_PincodeSpinnerVisibility; }
            set
            {
                m_PincodeSpinnerVisibility = value;
                NotifyPropertyChanged(nameof(PincodeSpinnerVisibility));
            }
        }

        private Visibility m_CopyPincodeVisibility = Visibility.Collapsed;

        public Visibility CopyPincodeVisibility
        {
            get { return m_CopyPincodeVisibility; }
            set
            {
                m_CopyPincodeVisibility = value;
                NotifyPropertyChanged(nameof(CopyPincodeVisibility));
            }
        }

        #endregion Connect

        #region Common

        private void Button_CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Selects the stored language and the stored hash type before attaching their
        /// SelectionChanged handlers, so setting the initial values does not run those handlers.
        /// </summary>
        private void SettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var currentLang = SettingProvider.Instance.GetSetting("CurrentLanguage").GetValue<string>();
            if (!string.IsNullOrEmpty(currentLang))
            {
                // A fresh CultureInfo can match an item in AvailableCultures because CultureInfo
                // compares by value, not by reference.
                Setting_Language.SelectedItem = new CultureInfo(currentLang);
            }

            Setting_Language.SelectionChanged += Language_SelectionChanged;

            HashTypes.SelectedItem = HashType;
            HashTypes.SelectionChanged += HashTypes_SelectionChanged;
        }

        /// <summary>
        /// Switching tabs moves focus away, so no text box on the previous tab keeps it.
        /// </summary>
        private void SettingTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClearKeyboardFocus();
        }

        /// <summary>
        /// Each activation reloads the selected preset and re-reads CurrentDate, so preset changes
        /// made while another window was active, and a day that has since changed, show up.
        /// </summary>
        private void SettingsDialog_Activated(object sender, EventArgs e)
        {
            SetWorkFlow();
            NotifyPropertyChanged(nameof(CurrentDate));
        }

        private void SettingsDialog_Deactivated(object sender, EventArgs e)
        {
            ClearKeyboardFocus();
        }

        /// <summary>
        /// Shared by every Enter and Escape handler and by the tab and deactivation handlers; focus
        /// is handed off through UIHelper.SetFocusToParent with SettingTabs.
        /// </summary>
        private void ClearKeyboardFocus()
        {
            UIHelper.SetFocusToParent(SettingTabs);
        }

        /// <summary>
        /// Public entry for other code to reload the selected preset into the organize fields.
        /// </summary>
        public void RefreshWorkflow()
        {
            SetWorkFlow();
        }
        #endregion Common

        #region IDisposable

        /// <summary>
        /// Detaches the two WorkFlowProvider handlers added in the constructor; while subscribed,
        /// the provider instance keeps a reference to this dialog through its events.
        /// </summary>
        public void Dispose()
        {
            WorkFlowProvider.Instance.Presets.CollectionChanged -= Presets_CollectionChanged;
            WorkFlowProvider.Instance.PropertyChanged -= WorkFlowProvider_PropertyChanged;
        }

        #endregion
    }
}
