/*
 * Code-behind for a WPF menu whose DataContext is a Node, which wraps a storage entry. Its
 * visibility properties are computed from the storage type and node location on each read. Its
 * enabled flags are recomputed by ShowMenu and by the mouse preview handlers, and they raise
 * PropertyChanged so the XAML bindings update. Click handlers either route the node into the
 * engine's Sources, Destinations or Unused lists through HandleDroppedDrive, or run dialog-driven
 * flows for renaming, recent folders, cascading, MHL verification and the RalleLor and IXDEFEN
 * sanitize, health check and firmware update operations. Most members cast DataContext to Node and
 * use it without a null check.
 */
using System;
using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;
using OffShoot.Dialogs;
using OffShoot.UiUtils;
using OffShootSettings;
using Localization;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using BusinessLogic.Engine;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EventLogging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using Service;
using Service.DriveVendors.Interfaces;
using Service.DriveVendors.IXDEFEN;
using IBusinessLogic.Exceptions;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Volumes;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;

namespace OffShoot
{
    public partial class NodeEntityMenu : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the four enabled flags. Their setters raise PropertyChanged only when
        /// the value actually changes.
        /// </summary>
        private bool _labelMenuItemEnabled;
        private bool _ralleLorMenuItemsEnabled;
        private bool _ixdefenMenuItemsEnabled;
        private bool _cascadeMenuEnabled;
        /// <summary>
        /// Logger named after the declaring type, resolved once through reflection.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised with null event args by EditDiskLabelClick. The menu itself does no label
        /// editing; a subscriber has to handle it.
        /// </summary>
        public event EventHandler EditDiskLabelClicked;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Built anew on every read from the saved recent source paths, pairing each one with the
        /// node's storage root path. Each access allocates a new list, so callers that read it
        /// several times get separate lists.
        /// </summary>
        public List<RecentFolder> RecentSources
        {
            get
            {
                return OffShootSettings.SettingProvider.Instance.RecentSources.Select(
                    path => new RecentFolder((DataContext as Node).Storage.RootPath, path)).ToList();
            }
        }
        /// <summary>
        /// Same mapping as RecentSources, except every entry gets Exists set to true. Whether the
        /// folder really exists is checked only later, in RecentDestinationSelected, which offers
        /// to create a missing one.
        /// </summary>
        public List<RecentFolder> RecentDestinations
        {
            get
            {
                return OffShootSettings.SettingProvider.Instance.RecentDestinations.Select(
                    path => new RecentFolder((DataContext as Node).Storage.RootPath, path) { Exists = true }).ToList();
            }
        }
        /// <summary>
        /// The engine's current destination nodes minus this menu's own node. SetCascadeMenuEnabled
        /// uses it to decide whether cascading is possible, and CascadeFrom_SubmenuOpened uses it
        /// as the item source.
        /// </summary>
        public List<Node> CurrentDestinations
        {
            get
            {
                return BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Destinations.Where((Node n) => n != DataContext as Node).ToList();
            }
        }

        /// <summary>
        /// Always visible. Whether the user can use it is controlled separately by
        /// LabelMenuItemEnabled.
        /// </summary>
        public bool LabelMenuItemVisible
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// True only for a Drive that is neither a UNCDrive nor a CloudDrive and whose StorageType
        /// is EXTERNAL. A Bucket storage fails the first test, and an internal disk fails the last.
        /// </summary>
        public bool EjectDriveMenuItemVisible
        {
            get
            {
                return (DataContext as Node).Storage is Drive drive
                    && drive is not UNCDrive
                    && drive is not CloudDrive
                    && drive.StorageType == StorageType.EXTERNAL;
            }
        }
        /// <summary>
        /// Shown for every storage except UNC entries, which get the map and remove items instead.
        /// </summary>
        public bool HideStorageMenuItemVisible
        {
            get
            {
                return ((DataContext as Node).Storage is not UNCDrive);
            }
        }
        /// <summary>
        /// UNC entries can be mapped to a drive letter, which MapNetworkDriveClick picks.
        /// </summary>
        public bool MapNetworkDriveMenuItemVisible
        {
            get
            {
                return (DataContext as Node).Storage is UNCDrive;
            }
        }
        /// <summary>
        /// Requires both a UNCDrive and the UNUSED location. This matches RemoveNetworkDriveClick,
        /// which removes the node from the engine's Unused list.
        /// </summary>
        public bool RemoveNetworkDriveMenuItemVisible
        {
            get
            {
                return (DataContext as Node).Storage is UNCDrive && (DataContext as Node).Location == NodeLocation.UNUSED;
            }
        }
        /// <summary>
        /// A network-typed Drive that is not a UNCDrive. UNC entries are excluded here, so they
        /// never show both the disconnect item and the map item.
        /// </summary>
        public bool DisconnectNetworkDriveMenuItemVisible
        {
            get
            {
                return (DataContext as Node).Storage is Drive drive
                    && drive is not UNCDrive
                    && drive.StorageType == StorageType.NETWORK;
            }
        }
        /// <summary>
        /// False when the storage is not a Drive or has no IXDEFENFeatures.
        /// </summary>
        public bool HasFirmwareUpdates
        {
            get
            {
                return ((DataContext as Node).Storage as Drive)?.IXDEFENFeatures?.HasFirmwareUpdates ?? false;
            }
        }

        /// <summary>
        /// Set by SetLabelMenuItemEnabled each time the menu is shown or pressed.
        /// </summary>
        public bool LabelMenuItemEnabled
        {
            get
            {
                return _labelMenuItemEnabled;
            }
            set
            {
                if (value != _labelMenuItemEnabled)
                {
                    _labelMenuItemEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Computed in SetDriveVendorMenuItemsEnabled, independently of the IXDEFEN flag.
        /// </summary>
        public bool RalleLorMenuItemsEnabled
        {
            get
            {
                return _ralleLorMenuItemsEnabled;
            }
            set
            {
                if (value != _ralleLorMenuItemsEnabled)
                {
                    _ralleLorMenuItemsEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Besides its own name, this setter also raises HasFirmwareUpdates. That property has no
        /// backing field, so this tells bindings to re-read it. It fires only when this flag flips,
        /// not on every refresh.
        /// </summary>
        public bool IXDEFENMenuItemsEnabled
        {
            get
            {
                return _ixdefenMenuItemsEnabled;
            }
            set
            {
                if (value != _ixdefenMenuItemsEnabled)
                {
                    _ixdefenMenuItemsEnabled = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("HasFirmwareUpdates");
                }
            }
        }
        /// <summary>
        /// True only while the cascade conditions in SetCascadeMenuEnabled hold.
        /// </summary>
        public bool CascadeMenuEnabled
        {
            get
            {
                return _cascadeMenuEnabled;
            }
            set
            {
                if (value != _cascadeMenuEnabled)
                {
                    _cascadeMenuEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// InitializeComponent loads the XAML and creates the named elements used below, such as
        /// Menu, Border and the recent-folder submenu parts.
        /// </summary>
        public NodeEntityMenu()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shrinks the top-level menu and its border to zero size so they take no layout space.
        /// ShowMenu then opens the first item's submenu directly, so only the dropdown appears.
        /// </summary>
        public void SetAsContextMenu()
        {
            Menu.Width = 0.0;
            Menu.Height = 0.0;
            Border.Width = 0.0;
            Border.Height = 0.0;
        }

        /// <summary>
        /// Refreshes all three enabled flags before opening the dropdown, so the bound items
        /// reflect the node's current state. This assumes the first container is a MenuItem; any
        /// other element type would make the cast return null.
        /// </summary>
        public void ShowMenu()
        {
            SetLabelMenuItemEnabled();
            SetDriveVendorMenuItemsEnabled();
            SetCascadeMenuEnabled();
            (Menu.ItemContainerGenerator.Items[0] as MenuItem).IsSubmenuOpen = true;
        }

        /// <summary>
        /// Disabled for destination nodes. Elsewhere it is enabled unless a workflow with a
        /// SourceReview uses a label pattern. For example, a SOURCES node whose workflow has
        /// SourceReview set and LabelPatternIsUsed true gets false, while a node with a null
        /// WorkFlow gets true.
        /// </summary>
        private void SetLabelMenuItemEnabled()
        {
            Node node = DataContext as Node;
            LabelMenuItemEnabled = node.Location != NodeLocation.DESTINATIONS
                                && (node.WorkFlow == null || node.WorkFlow.SourceReview == null || !node.WorkFlow.LabelPatternIsUsed);
        }

        /// <summary>
        /// Each vendor group depends on its own manager's busy flag, so one vendor being busy does
        /// not disable the other. Both groups are disabled while the storage is in a transfer or
        /// being ejected.
        /// </summary>
        private void SetDriveVendorMenuItemsEnabled()
        {
            IStorage storage = (DataContext as Node).Storage;
            RalleLorMenuItemsEnabled = storage.ProcessingState != StorageProcessingState.TRANSFER
                                    && storage.ProcessingState != StorageProcessingState.EJECTING
                                    && !ServiceProvider.Instance.RalleLorManager.IsBusy;
            IXDEFENMenuItemsEnabled = storage.ProcessingState != StorageProcessingState.TRANSFER
                                    && storage.ProcessingState != StorageProcessingState.EJECTING
                                    && !ServiceProvider.Instance.IXDEFENManager.IsBusy;
        }

        /// <summary>
        /// All four conditions must hold: the node has no cascading children, is not itself
        /// cascading from a parent, is not a source, and at least one other destination exists. For
        /// example, a lone destination gets false, because CurrentDestinations excludes the node
        /// itself and so is empty.
        /// </summary>
        private void SetCascadeMenuEnabled()
        {
            CascadeMenuEnabled = (DataContext as Node).CascadingNodes.Count == 0
                                && (DataContext as Node).ParentCascadingNode == null
                                && (DataContext as Node).Location != NodeLocation.SOURCES
                                && CurrentDestinations.Any();
        }

        /// <summary>
        /// Delegates to the node, which opens its location in the shell.
        /// </summary>
        void OpenInExplorerClick(object sender, RoutedEventArgs e)
        {
            (DataContext as Node).ShowInExplorer();
        }

        /// <summary>
        /// Only forwards the click; see EditDiskLabelClicked.
        /// </summary>
        void EditDiskLabelClick(object sender, RoutedEventArgs e)
        {
            EditDiskLabelClicked?.Invoke(this, null);
        }

        /// <summary>
        /// Ejects through the storage object. The menu item is shown only when
        /// EjectDriveMenuItemVisible is true.
        /// </summary>
        void EjectClick(object sender, RoutedEventArgs e)
        {
            (DataContext as Node).Storage.Eject();
        }

        /// <summary>
        /// Does nothing when the storage reports that renaming is not possible. The input dialog is
        /// prefilled with the current volume name, and a null result means the user cancelled.
        /// </summary>
        private void RenameClick(object sender, RoutedEventArgs e)
        {
            var node = DataContext as Node;
            if (node.Storage.RenamePossible)
            {
                // The old name is kept so the error message and the log can show both names.
                string oldName = node.Storage.VolumeName;
                var newName = InputDialog.ShowDialog(this, Localized.AlertRenameDiskTitle, Localized.AlertRenameDiskDescription, Localized.AlertOk, Localized.AlertCancel, null, null, node.Storage.VolumeName, "");
                if (newName != null)
                {
                    try
                    {
                        // The OS volume label is set first. The model's VolumeName is updated only
                        // if that call succeeds. Any exception, such as a storage name that is not
                        // a drive or the OS refusing the label, leaves the model unchanged and
                        // takes the error branch.
                        DriveInfo info = new DriveInfo(node.Storage.Name);
                        info.VolumeLabel = newName;
                        node.Storage.VolumeName = newName;
                    }
                    catch (Exception ex)
                    {
                        // The user sees a localized error with both the old and new names, and the
                        // exception message goes to the log.
                        AlertDialog.ShowDialog(this, Localized.AlertRenameDiskErrorTitle, string.Format(Localized.AlertRenameDiskErrorDescription, oldName, newName));
                        _logger.Error($"Exception occurred renaming disk {oldName} to {newName}. Message: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Assumes the storage is a Drive; the result of the as-cast is dereferenced directly. The
        /// progress dialog is built first but shown only once the sanitize has started. Each button
        /// tuple carries a label, a flag and the code the dialog returns. Here Sanitize returns 0,
        /// Cancel returns 1 and Learn More returns 2.
        /// </summary>
        void RalleLorSanitizeClick(object sender, RoutedEventArgs e)
        {
            Drive drive = (DataContext as Node).Storage as Drive;
            var alertProgress = new AlertDialog(null, string.Format(Localized.RalleLorSanitizeProgressTitle, drive.VolumeName), Localized.RalleLorSanitizeProgressDescription,
                new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0)}, null, true);

            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.ERROR)
            {
                // The async start runs on the thread pool, so its continuations do not need the UI
                // thread that Wait is blocking. Any state other than STARTED after this takes the
                // error branch below.
                Task.Run(async () => await ServiceProvider.Instance.StartServiceAsync()).Wait();
            }

            // Sanitizing needs two confirmations. The first dialog explains the operation, and the
            // second asks for explicit confirmation before anything is erased.
            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.STARTED)
            {
                int result = AlertDialog.ShowCustomDialog(null, string.Format(Localized.RalleLorWarningOnSanitizeDiskTitle, drive.VolumeName), Localized.RalleLorWarningOnSanitizeDiskDescription1 + "\n\n" + string.Format(Localized.RalleLorWarningOnSanitizeDiskDescription2, drive.VolumeName),
                                           new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertButtonSanitizeDisk, true, 0), new System.Tuple<string, bool, int>(Localized.LearnMoreButton, true, 2), new System.Tuple<string, bool, int>(Localized.AlertCancel, false, 1)});
                if (result == 0)
                {
                    int result2 = AlertDialog.ShowCustomDialog(null, string.Format(Localized.RalleLorWarningOnSanitizeDiskTitle, drive.VolumeName), string.Format(Localized.RalleLorWarningOnSanitizeDiskDescription3, drive.VolumeName),
                                           new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertButtonConfirmSanitizeDisk, false, 0), new System.Tuple<string, bool, int>(Localized.AlertCancel, false, 1)});
                    if (result2 == 0)
                    {
                        // The completion handler is subscribed before RalleLorSanitize is called,
                        // so a finish raised while that call runs is not missed. The progress
                        // dialog is shown afterwards and is closed by that handler.
                        ServiceProvider.Instance.RalleLorManager.SanitizeFinished += OnRalleLorSanitizationFinished(alertProgress, drive);
                        drive.RalleLorSanitize();
                        alertProgress.Show();
                    }
                }
                else if (result == 2)
                {
                    // Learn More only opens a documentation page in the default browser. No
                    // sanitize is started.
                    BrowserHelper.OpenInDefaultBrowser("https://docs.vendor.example/integrations/rallelor");
                }
            }
            else
            {
                // Reached when the service was not STARTED, including after a failed restart
                // attempt above. A generic vendor error is shown, and the drive path and service
                // state are logged.
                AlertDialog.ShowCustomDialog(null, string.Empty, Localized.SettingsIntegrationDriveVendorError, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) });
                _logger.Info($"Cannot sanitize {drive.RootPath}. Service status: {ServiceProvider.Instance.ServiceState}");
            }
        }

        /// <summary>
        /// Returns a closure over the progress dialog and the drive. On its first call it closes
        /// the dialog and clears the captured variable, so any later call skips the close. Only a
        /// false result shows a message; on success the progress dialog just disappears.
        /// </summary>
        private EventHandler<bool> OnRalleLorSanitizationFinished(AlertDialog alertProgress, Drive drive)
        {
            return new EventHandler<bool>((sender, sanitizationFinishedArgs) =>
            {
                if (alertProgress != null)
                {
                    alertProgress.Close();
                    alertProgress = null;
                }

                string title = Localized.RalleLorSanitizeResultErrorTitle;
                string description = string.Format(Localized.RalleLorSanitizeResultErrorDescription, drive.VolumeName);
                if (!sanitizationFinishedArgs)
                {
                    AlertDialog.ShowCustomDialog(null, title, description, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0) });
                }
            });
        }

        /// <summary>
        /// Same service-restart and state check as the sanitize flow, but the health check needs
        /// only one confirmation before it starts.
        /// </summary>
        void RalleLorHealthCheckClick(object sender, RoutedEventArgs e)
        {
            Drive drive = (DataContext as Node).Storage as Drive;
            var alertProgress = new AlertDialog(null, Localized.RalleLorHealthCheckProgressTitle, string.Empty, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) }, null, true);

            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.ERROR)
            {
                Task.Run(async () => await ServiceProvider.Instance.StartServiceAsync()).Wait();
            }

            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.STARTED)
            {
                int result = AlertDialog.ShowCustomDialog(null, Localized.RalleLorWarningOnHealthCheckDeviceTitle, Localized.RalleLorWarningOnHealthCheckDeviceDescription1 + "\n\n" + string.Format(Localized.RalleLorWarningOnHealthCheckDeviceDescription2, drive.VolumeName),
                                          new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.RalleLorAlertButtonHealthCheckDevice, true, 0), new System.Tuple<string, bool, int>(Localized.LearnMoreButton, true, 2), new System.Tuple<string, bool, int>(Localized.AlertCancel, false, 1)});

                if (result == 0)
                {
                    // Subscribed before the check starts, for the same reason as in
                    // RalleLorSanitizeClick.
                    ServiceProvider.Instance.RalleLorManager.HealthCheckFinished += OnRalleLorHealthCheckFinished(alertProgress, drive);
                    drive.RalleLorHealthCheck();
                    alertProgress.Show();
                }
                else if (result == 2)
                {
                    // Learn More opens the documentation page and starts nothing.
                    BrowserHelper.OpenInDefaultBrowser("https://docs.vendor.example/integrations/rallelor");
                }
            }
            else
            {
                // Service not STARTED: generic vendor error, and the path and state are logged.
                AlertDialog.ShowCustomDialog(null, string.Empty, Localized.SettingsIntegrationDriveVendorError, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) });
                _logger.Info($"Cannot health check {drive.RootPath}. Service status: {ServiceProvider.Instance.ServiceState}");
            }
        }

        /// <summary>
        /// Builds the completion handler for a health check. The args are cast to the RalleLor
        /// type, so this handler expects to be raised only by RalleLorManager. The detail text
        /// depends on the media type, and any type not listed leaves it empty.
        /// </summary>
        private EventHandler<IDriveVendorHealthCheckFinishedEventArgs> OnRalleLorHealthCheckFinished(AlertDialog alertProgress, Drive drive)
        {
            return new EventHandler<IDriveVendorHealthCheckFinishedEventArgs>((sender, healthCheckFinishedArgs) =>
            {
                if (alertProgress != null)
                {
                    alertProgress.Close();
                    alertProgress = null;
                }
                // The error title and description below are the defaults. They are used when
                // Result is false and are replaced by a health band when it is true.
                Service.DriveVendors.RalleLor.RalleLorHealthCheckFinishedEventArgs ralleLorHealthCheckFinishedArgs = (Service.DriveVendors.RalleLor.RalleLorHealthCheckFinishedEventArgs)healthCheckFinishedArgs;
                string title = Localized.RalleLorHealthCheckResultErrorTitle;
                string description = string.Format(Localized.RalleLorHealthCheckResultErrorDescription, drive.VolumeName);
                string detailedDescription = string.Empty;

                if (ralleLorHealthCheckFinishedArgs.Result)
                {
                    switch (drive.RalleLorFeatures.MediaType)
                    {
                        case Service.DriveVendors.RalleLor.RalleLorMediaType.UKNOWN:
                            detailedDescription = string.Format(Localized.RalleLorHealthCheckResultDetailedUKNOWNDescription, ralleLorHealthCheckFinishedArgs.SpareLife, ralleLorHealthCheckFinishedArgs.ProgrammingLife);
                            break;
                        case Service.DriveVendors.RalleLor.RalleLorMediaType.SDC:
                            detailedDescription = string.Format(Localized.RalleLorHealthCheckResultDetailedSDCDescription, ralleLorHealthCheckFinishedArgs.SpareBlockCount, ralleLorHealthCheckFinishedArgs.RTBBCount, ralleLorHealthCheckFinishedArgs.AverageEraseCount, ralleLorHealthCheckFinishedArgs.EraseCountRecommendedLimit);
                            break;
                        case Service.DriveVendors.RalleLor.RalleLorMediaType.CFX:
                            detailedDescription = string.Format(Localized.RalleLorHealthCheckResultDetailedCFXDescription, ralleLorHealthCheckFinishedArgs.AvailableSpare, ralleLorHealthCheckFinishedArgs.AvailableSpareThreshold, ralleLorHealthCheckFinishedArgs.PercentageUsed);
                            break;
                        case Service.DriveVendors.RalleLor.RalleLorMediaType.CFS:
                            detailedDescription = string.Format(Localized.RalleLorHealthCheckResultDetailedCFSDescription, ralleLorHealthCheckFinishedArgs.ValidSpareBlockCount, ralleLorHealthCheckFinishedArgs.ReallocatedBlockCount, ralleLorHealthCheckFinishedArgs.AveragePECycles, ralleLorHealthCheckFinishedArgs.MaxEraseCount);
                            break;
                    }

                    // ProgrammingLife is rounded up before banding. For example, 75.0 stays 75 and
                    // falls in the good band, 11.3 becomes 12 and is good, and 0.4 becomes 1 and
                    // is caution.
                    var mediaHealth = Math.Ceiling(ralleLorHealthCheckFinishedArgs.ProgrammingLife);
                    // Math.Ceiling returns a whole-valued double, so the text has no fractional
                    // part; for example, 76.0 prints as "76".
                    string mediaHealthString = mediaHealth.ToString();
                    if (mediaHealth > 75)
                    {
                        title = string.Format(Localized.RalleLorHealthCheckResultExcellentTitle);
                        description = string.Format(Localized.HealthCheckResultExcellentDescription, drive.VolumeName, mediaHealthString);
                    }
                    else if (mediaHealth > 11)
                    {
                        title = string.Format(Localized.RalleLorHealthCheckResultGoodTitle);
                        description = string.Format(Localized.HealthCheckResultGoodDescription, drive.VolumeName, mediaHealthString);
                    }
                    else
                    {
                        title = string.Format(Localized.RalleLorHealthCheckResultCautionTitle);
                        description = string.Format(Localized.HealthCheckResultCautionDescription, drive.VolumeName, mediaHealthString);
                    }

                    // OK returns 0 and ends the flow. Show Details returns 1 and opens a second
                    // dialog with the media-type detail text, which can be empty.
                    int resultOkDetails = AlertDialog.ShowCustomDialog(null, title, description,
                                               new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0), new System.Tuple<string, bool, int>(Localized.ShowDetailsButton, true, 1) });
                    if (resultOkDetails == 1)
                    {
                        int resultDetailsLearnMore = AlertDialog.ShowCustomDialog(null, title, detailedDescription, 
                                                         new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0), new System.Tuple<string, bool, int>(Localized.LearnMoreButton, true, 1) });
                        // From the detail dialog, Learn More (code 1) opens the documentation
                        // page.
                        if (resultDetailsLearnMore == 1)
                        {
                            BrowserHelper.OpenInDefaultBrowser("https://docs.vendor.example/integrations/rallelor");
                        }
                    }
                }
                else
                {
                    // A failed check shows only the default error title and description with an OK
                    // button.
                    AlertDialog.ShowCustomDialog(null, title, description,
                                                 new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0) });
                }
            });
        }

        /// <summary>
        /// Same flow as RalleLorSanitizeClick, but it uses the IXDEFEN manager, the IXDEFEN texts
        /// and the IXDEFEN integration error message.
        /// </summary>
        void IXDEFENSanitizeClick(object sender, RoutedEventArgs e)
        {
            Drive drive = (DataContext as Node).Storage as Drive;
            var alertProgress = new AlertDialog(null, string.Format(Localized.IXDEFENSanitizeProgressTitle, drive.VolumeName), Localized.IXDEFENSanitizeProgressDescription,
                new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) }, null, true);

            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.ERROR)
            {
                Task.Run(async () => await ServiceProvider.Instance.StartServiceAsync()).Wait();
            }

            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.STARTED)
            {
                int result = AlertDialog.ShowCustomDialog(null, string.Format(Localized.IXDEFENWarningOnSanitizeDiskTitle, drive.VolumeName), Localized.IXDEFENWarningOnSanitizeDiskDescription1 + "\n\n" + string.Format(Localized.IXDEFENWarningOnSanitizeDiskDescription2, drive.VolumeName),
                    new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertButtonSanitizeDisk, true, 0), new System.Tuple<string, bool, int>(Localized.LearnMoreButton, true, 2), new System.Tuple<string, bool, int>(Localized.AlertCancel, false, 1)});
                if (result == 0)
                {
                    int result2 = AlertDialog.ShowCustomDialog(null, string.Format(Localized.IXDEFENWarningOnSanitizeDiskTitle, drive.VolumeName), string.Format(Localized.IXDEFENWarningOnSanitizeDiskDescription3, drive.VolumeName),
                                           new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertButtonConfirmSanitizeDisk, false, 0), new System.Tuple<string, bool, int>(Localized.AlertCancel, false, 1) });
                    if (result2 == 0)
                    {
                        // Subscribed before IXDEFENSanitize runs, so a completion raised during
                        // the call is still handled.
                        ServiceProvider.Instance.IXDEFENManager.SanitizeFinished += OnIXDEFENSanitizationFinished(alertProgress, drive);
                        drive.IXDEFENSanitize();
                        alertProgress.Show();
                    }
                }
                else if (result == 2)
                {
                    // Learn More opens the IXDEFEN documentation page instead of starting a
                    // sanitize.
                    BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/ixdefen");
                }
            }
            else
            {
                // Service not STARTED after the optional restart: the IXDEFEN-specific error is
                // shown and the state is logged.
                AlertDialog.ShowCustomDialog(null, string.Empty, Localized.SettingsIntegrationIXDEFENError, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) });
                _logger.Info($"Cannot sanitize {drive.RootPath}. Service status: {ServiceProvider.Instance.ServiceState}");
            }
        }

        /// <summary>
        /// Same closure pattern as the RalleLor sanitize handler: it closes the progress dialog
        /// once, and only a false result shows the error message.
        /// </summary>
        private EventHandler<bool> OnIXDEFENSanitizationFinished(AlertDialog alertProgress, Drive drive)
        {
            return new EventHandler<bool>((sender, sanitizationFinishedArgs) =>
            {
                if (alertProgress != null)
                {
                    alertProgress.Close();
                    alertProgress = null;
                }

                string title = Localized.IXDEFENSanitizeResultErrorTitle;
                string description = string.Format(Localized.IXDEFENSanitizeResultErrorDescription, drive.VolumeName);
                if (!sanitizationFinishedArgs)
                {
                    AlertDialog.ShowCustomDialog(null, title, description, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0) });
                }
            });
        }

        /// <summary>
        /// Single-confirmation health check for IXDEFEN drives, with the same service restart and
        /// state check as the other vendor flows.
        /// </summary>
        void IXDEFENHealthCheckClick(object sender, RoutedEventArgs e)
        {
            Drive drive = (DataContext as Node).Storage as Drive;
            var alertProgress = new AlertDialog(null, Localized.IXDEFENHealthCheckProgressTitle, string.Empty, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) }, null, true);

            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.ERROR)
            {
                Task.Run(async () => await ServiceProvider.Instance.StartServiceAsync()).Wait();
            }

            if (ServiceProvider.Instance.ServiceState == Service.ServiceState.STARTED)
            {
                int result = AlertDialog.ShowCustomDialog(null, Localized.IXDEFENWarningOnHealthCheckDeviceTitle, Localized.IXDEFENWarningOnHealthCheckDeviceDescription1 + "\n\n" + string.Format(Localized.IXDEFENWarningOnHealthCheckDeviceDescription2, drive.VolumeName),
                                          new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.IXDEFENAlertButtonHealthCheckDevice, true, 0), new System.Tuple<string, bool, int>(Localized.LearnMoreButton, true, 2), new System.Tuple<string, bool, int>(Localized.AlertCancel, false, 1) });
                if (result == 0)
                {
                    // Subscribed before IXDEFENHealthCheck so the finish event is not missed.
                    ServiceProvider.Instance.IXDEFENManager.HealthCheckFinished += OnIXDEFENHealthCheckFinished(alertProgress, drive);
                    drive.IXDEFENHealthCheck();
                    alertProgress.Show();
                }
                else if (result == 2)
                {
                    BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs/ixdefen");
                }
            }
            else
            {
                AlertDialog.ShowCustomDialog(null, string.Empty, Localized.SettingsIntegrationIXDEFENError, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) });
                _logger.Info($"Cannot health check {drive.RootPath}. Service status: {ServiceProvider.Instance.ServiceState}");
            }
        }

        /// <summary>
        /// The args are cast to the IXDEFEN type, so this handler expects to be raised only by the
        /// IXDEFEN manager. Its Health value drives the result band.
        /// </summary>
        private EventHandler<IDriveVendorHealthCheckFinishedEventArgs> OnIXDEFENHealthCheckFinished(AlertDialog alertProgress, Drive drive)
        {
            return new EventHandler<IDriveVendorHealthCheckFinishedEventArgs>((sender, healthCheckFinishedArgs) =>
            {
                if (alertProgress != null)
                {
                    alertProgress.Close();
                    alertProgress = null;
                }
                // The error title and description are defaults, replaced only when Result is true.
                IXDEFENHealthCheckFinishedEventArgs ixdefenHealthCheckFinishedArgs = (IXDEFENHealthCheckFinishedEventArgs)healthCheckFinishedArgs;
                string title = Localized.IXDEFENHealthCheckResultErrorTitle;
                string description = string.Format(Localized.IXDEFENHealthCheckResultErrorDescription, drive.VolumeName);
                if (ixdefenHealthCheckFinishedArgs.Result)
                {
                    // Same rounding and bands as the RalleLor check. 75.4 becomes 76 and is
                    // excellent, and 11.0 is caution. This result has no detail dialog.
                    var mediaHealth = Math.Ceiling(ixdefenHealthCheckFinishedArgs.Health);
                    string mediaHealthString = mediaHealth.ToString();
                    if (mediaHealth > 75)
                    {
                        title = string.Format(Localized.IXDEFENHealthCheckResultExcellentTitle);
                        description = string.Format(Localized.HealthCheckResultExcellentDescription, drive.VolumeName, mediaHealthString);
                    }
                    else if (mediaHealth > 11)
                    {
                        title = string.Format(Localized.IXDEFENHealthCheckResultGoodTitle);
                        description = string.Format(Localized.HealthCheckResultGoodDescription, drive.VolumeName, mediaHealthString);
                    }
                    else
                    {
                        title = string.Format(Localized.IXDEFENHealthCheckResultCautionTitle);
                        description = string.Format(Localized.HealthCheckResultCautionDescription, drive.VolumeName, mediaHealthString);
                    }

                    // Success shows the banded title and description with a single OK button.
                    AlertDialog.ShowCustomDialog(null, title, description,
                                                 new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0) });
                }
                else
                {
                    // Failure shows the default error texts.
                    AlertDialog.ShowCustomDialog(null, title, description,
                                                 new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0) });
                }
            });
        }

        /// <summary>
        /// Declared async void because it is an event handler. Any exception after the first await
        /// surfaces on the dispatcher rather than to a caller. The version quoted to the user comes
        /// from the last pending update, or an empty string when the update list is null or empty.
        /// </summary>
        private async void IXDEFENFirmwareUpdateClick(object sender, RoutedEventArgs e)
        {
            Drive drive = (DataContext as Node).Storage as Drive;
            string firmwareVersion = drive.IXDEFENFeatures.Device.FirmwareVersion ?? string.Empty;
            string firmwareUpdateVersion = drive.IXDEFENFeatures.Device.FirmwareUpdates?.LastOrDefault().Item2 ?? string.Empty;

            string title = string.Format(Localized.IXDEFENFirmwareUpdateTitle, drive.VolumeName);
            // The pending update version is formatted before the current version, matching the
            // order of the localized format arguments.
            string description = string.Format(Localized.IXDEFENFirmwareUpdateDescription, firmwareUpdateVersion, firmwareVersion);
            // In this first dialog the confirm button returns 0 and Cancel returns -1, so closing
            // it any other way does not start anything.
            Tuple<string, bool, int>[] buttons = [new Tuple<string, bool, int>(Localized.IXDEFENAlertButtonUpdateFirmwareDots, true, 0),
                                                  new Tuple<string, bool, int>(Localized.AlertCancel, false, -1)];

            if (AlertDialog.ShowCustomDialog(this, title, description, buttons) == 0)
            {
                title = string.Format(Localized.IXDEFENFirmwareUpdateVolumeTitle, drive.VolumeName);
                // The warning text depends on whether any pending update has its third item set.
                // One such entry is enough to show the destructive-update warning.
                bool destructiveUpdate = drive.IXDEFENFeatures.Device.FirmwareUpdates.Any(fwu => fwu.Item3);
                description = destructiveUpdate ? Localized.IXDEFENFirmwareUpdateWarningDestructiveDescription : Localized.IXDEFENFirmwareUpdateWarningNonDestructiveDescription;
                // The flags are reversed compared with the first dialog: here Cancel carries true
                // and the update button carries false.
                buttons = [new Tuple<string, bool, int>(Localized.IXDEFENAlertButtonUpdateFirmware, false, 0),
                                                  new Tuple<string, bool, int>(Localized.AlertCancel, true, -1)];

                // The await returns control to the UI message loop for 200 milliseconds before the
                // second modal dialog opens. The continuation resumes on the UI thread through the
                // captured synchronization context.
                await Task.Delay(200);

                if (AlertDialog.ShowCustomDialog(this, title, description, buttons) == 0)
                {
                    (string, string, bool) update = drive.IXDEFENFeatures.Device.FirmwareUpdates.FirstOrDefault();
                    // Owned by the window that contains this menu and created with an empty button
                    // list. It stays open across chained updates and is closed only by the
                    // completion handler.
                    var alertProgress = new AlertDialog(Window.GetWindow(this), string.Format(Localized.IXDEFENFirmwareUpdateProgressTitle, update.Item2),
                                                        string.Format(Localized.IXDEFENFirmwareUpdateProgressDescription, drive.VolumeName), Array.Empty<Tuple<string, bool, Action>>(), null, true);
                    ServiceProvider.Instance.IXDEFENManager.FirmwareUpdateFinished += OnIXDEFENFirmwareUpdateFinished(alertProgress, drive);
                    drive.IXDEFENFirmwareUpdate();
                    alertProgress.Show();
                }
            }
        }

        /// <summary>
        /// Drives the update chain. For example, with two pending updates, the first success finds
        /// HasFirmwareUpdates still true, so the handler retitles the progress dialog with the next
        /// entry and starts it. After the second success, it closes the dialog and shows the
        /// success message.
        /// </summary>
        private EventHandler<bool> OnIXDEFENFirmwareUpdateFinished(AlertDialog alertProgress, Drive drive)
        {
            return new EventHandler<bool>((sender, result) =>
            {
                if (result)
                {
                    if (drive.IXDEFENFeatures.HasFirmwareUpdates)
                    {
                        (string, string, bool) update = drive.IXDEFENFeatures.Device.FirmwareUpdates.FirstOrDefault();
                        alertProgress.Title = string.Format(Localized.IXDEFENFirmwareUpdateProgressTitle, update.Item2);
                        drive.IXDEFENFirmwareUpdate();
                        alertProgress.Show();
                    }
                    else
                    {
                        alertProgress.Close();
                        alertProgress = null;
                        AlertDialog.ShowDialog(this, Localized.IXDEFENFirmwareUpdateSuccessTitle, string.Format(Localized.IXDEFENFirmwareUpdateSuccessDescription, drive.VolumeName));
                    }
                }
                else
                {
                    // Any failure ends the chain immediately: the progress dialog closes and the
                    // failure message names the volume.
                    alertProgress.Close();
                    alertProgress = null;
                    AlertDialog.ShowDialog(this, Localized.IXDEFENFirmwareUpdateFailureTitle, string.Format(Localized.IXDEFENFirmwareUpdateFailureDescription, drive.VolumeName));
                }
                // Raised after every result, so the visibility of the firmware update item is
                // re-evaluated even when the chain continues.
                NotifyPropertyChanged("HasFirmwareUpdates");
            });
        }

        /// <summary>
        /// Trial users without a pro licence get the upgrade dialog and the ingest browser is not
        /// opened.
        /// </summary>
        private void BrowseIngestClick(object sender, RoutedEventArgs e)
        {
            if (OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.TRIAL && !OffShootSettings.SettingProvider.Instance.IsProLicence)
            {
                OpenUpgradeProDialog();
                return;
            }

            BrowseDisks.BrowseIngest(DataContext as Node);
        }

        void BrowseSourceFolderClick(object sender, RoutedEventArgs e)
        {
            // Delegates to BrowseDisks, which handles choosing source folders for this node.
            BrowseDisks.BrowseSourceFolder(DataContext as Node);
        }

        /// <summary>
        /// Local drives use the OS folder picker, and buckets use the storage browser with folder
        /// creation allowed. Any other storage type leaves selectedPaths null and nothing changes.
        /// </summary>
        void BrowseDestinationFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string[] selectedPaths = null;
                if ((DataContext as Node).Storage is Drive)
                {
                    selectedPaths = OpenDirectoryDialog(false);
                }
                else if ((DataContext as Node).Storage is Bucket bucket)
                {
                    var selectedPath = StorageBrowserDialog.ShowDialog([bucket], ViewMode.SingleFolderSelectionFolderCreation, Localized.StorageBrowserSelectDestination, UIDefines.AppIcon, null, ViewOptions.None, null);
                    if (!string.IsNullOrEmpty(selectedPath?.ToString()))
                    {
                        // Trailing backslashes are trimmed so the stored path has the same shape
                        // as one from the folder picker.
                        selectedPaths = new string[] { selectedPath.ToString().TrimEnd('\\') };
                    }
                }
                if (selectedPaths != null && selectedPaths.Length > 0)
                {
                    Node node = DataContext as Node;
                    node.Paths = selectedPaths;
                    // The chosen folder is offered again under the node menu's recent folders.
                    OffShootSettings.SettingProvider.Instance.AddRecentDestination(node.Storage.GetRelativePathFromRoot(selectedPaths[0]).Trim(Path.DirectorySeparatorChar));
                    // A node that is not yet a destination is moved into the engine's Destinations
                    // list after its paths are set.
                    if (node.Location != NodeLocation.DESTINATIONS)
                    {
                        HandleDroppedDrive(BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Destinations);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each of these three handlers moves the node through the same engine call used for drag
        /// and drop, differing only in the target collection.
        /// </summary>
        void SetAsSourceFolderClick(object sender, RoutedEventArgs e)
        {
            HandleDroppedDrive(BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Sources);
        }

        void SetAsDestinationFolderClick(object sender, RoutedEventArgs e)
        {
            HandleDroppedDrive(BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Destinations);
        }

        void SetAsUnusedClick(object sender, RoutedEventArgs e)
        {
            HandleDroppedDrive(BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Unused);
        }

        /// <summary>
        /// A null stringList is replaced with an empty array, so the engine always receives an
        /// array. Only InvalidNodeException is caught and turned into a user message; other
        /// exceptions propagate to the caller.
        /// </summary>
        void HandleDroppedDrive(AsyncObservableCollection<Node> nodeList, string[] stringList = null)
        {
            if (stringList == null)
            {
                stringList = new string[0];
            }
            try
            {
                BusinessLogic.Engine.LANRINIAEngineProvider.Instance.HandleDroppedNode(nodeList, DataContext as Node, stringList);
            }
            catch (InvalidNodeException invalidNodeEx)
            {
                AlertDialog.ShowDialog(this, Localized.WarningInvalidNodeTitle, UserMessageBuilder.HandleInvalidNodeException(invalidNodeEx));
            }
        }

        /// <summary>
        /// Shows a folder picker that starts at the node's CommonPath when that exists, and
        /// otherwise at the storage name. Returns null on cancel or when the selection is rejected.
        /// </summary>
        protected string[] OpenDirectoryDialog(bool multiSelect)
        {
            string[] selectedPaths = null;
            var dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            dialog.Multiselect = multiSelect;
            dialog.AllowNonFileSystemItems = false;
            Node node = DataContext as Node;
            string root = node.Storage.RootPath;
            if (node.CommonPath.FileOrFolderExists())
            {
                dialog.InitialDirectory = node.CommonPath;
            }
            else
            {
                dialog.InitialDirectory = node.Storage.Name;
            }

            Action action = delegate
            {
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    if (dialog.FileNames.Any(folder => !Directory.Exists(folder)))
                    {
                        AlertDialog.ShowDialog(this, Localized.WarningOnWrongFoldersTitle, Localized.WarningOnMissingFoldersDescription);
                        return;
                    }
                    // Every chosen folder must start with the storage root. For example, with root
                    // E:\ a choice of F:\clips triggers the wrong-folders warning and the method
                    // returns null. The StartsWith comparison is case-sensitive.
                    if (dialog.FileNames.Any(folder => !folder.StartsWith(root)))
                    {
                        AlertDialog.ShowDialog(this, Localized.WarningOnWrongFoldersTitle, Localized.WarningOnWrongFoldersDescription);
                        return;
                    }
                    selectedPaths = dialog.FileNames.ToArray();
                }
            };
            // Dispatcher.Invoke runs the action synchronously. Called on the UI thread, it
            // executes inline; from another thread, it blocks until the dialog closes.
            // selectedPaths is read only after the action has run.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, action);
            return selectedPaths;
        }

        /// <summary>
        /// Before a click reaches the items, this clears the storage's IsNew flag and refreshes all
        /// enabled flags, so opening the menu by mouse shows current state.
        /// </summary>
        private void Menu_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (DataContext as Node).Storage.IsNew = false;
            SetLabelMenuItemEnabled();
            SetDriveVendorMenuItemsEnabled();
            SetCascadeMenuEnabled();
        }

        /// <summary>
        /// Identical to the left-button handler, so a right-click open is refreshed the same way.
        /// </summary>
        private void Menu_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            (DataContext as Node).Storage.IsNew = false;
            SetLabelMenuItemEnabled();
            SetDriveVendorMenuItemsEnabled();
            SetCascadeMenuEnabled();
        }

        /// <summary>
        /// Clears only the stored list. The submenu picks up the change the next time
        /// SetSourceFolder_SubmenuOpened rebuilds it.
        /// </summary>
        void ClearRecentSources(object sender, RoutedEventArgs e)
        {
            OffShootSettings.SettingProvider.Instance.ClearRecentSources();
        }

        void ClearRecentDestinations(object sender, RoutedEventArgs e)
        {
            OffShootSettings.SettingProvider.Instance.ClearRecentDestinations();
        }

        /// <summary>
        /// The stored recent path is turned into a full path through the storage.
        /// labelAlreadyApplied is computed before Paths is overwritten. It is true when the new
        /// single path matches the old paths ignoring case; for example, an old E:\Clips and a new
        /// e:\clips match.
        /// </summary>
        void RecentSourceSelected(object sender, RoutedEventArgs e)
        {
            Node node = DataContext as Node;
            string[] selection = new string[] { node.Storage.GetFullPath((sender as RecentsMenuItems).SelectedPath) };
            bool labelAlreadyApplied = node.Paths != null && selection.OrderBy(x => x).SequenceEqual(node.Paths.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);
            node.Paths = selection;
            // A node outside Sources is moved there through the engine. A node already in Sources
            // only logs SourceAdded, and only when its paths actually changed.
            if (node.Location != NodeLocation.SOURCES)
            {
                HandleDroppedDrive(BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Sources);
            }
            else
            {
                if (!labelAlreadyApplied)
                {
                    EventLogsProvider.Instance.SourceAdded(node.CalculatedSourceLabel, node.Paths);
                }
            }
        }

        /// <summary>
        /// Unlike sources, a missing destination folder is not applied; the user is asked whether
        /// to create it.
        /// </summary>
        void RecentDestinationSelected(object sender, RoutedEventArgs e)
        {
            Node node = DataContext as Node;
            string path = node.Storage.GetFullPath((sender as RecentsMenuItems).SelectedPath);
            // For a bucket with an OptionalPath, that prefix and a backslash are put in front. For
            // example, an OptionalPath of A and a full path of B become A\B.
            if (node.Storage is Bucket bucket && !string.IsNullOrEmpty(bucket.OptionalPath))
            {
                path = bucket.OptionalPath + "\\" + path;
            }
            if (node.Storage.FileOrFolderExists(path))
            {
                node.Paths = new string[] { path };
                if (node.Location != NodeLocation.DESTINATIONS)
                {
                    HandleDroppedDrive(BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Destinations);
                }
            }
            else
            {
                // Tries to create the folder. A false return shows a creation error, and an
                // exception is only logged. Existence is checked again afterwards, so the node is
                // updated only if the folder is really there.
                Action createFolderAction = () =>
                {
                    try
                    {
                        if (!node.Storage.CreateFolderIfNotExists(path))
                        {
                            AlertDialog.ShowDialog(this, Localized.WarningOnProjectFolderCreationErrorTitle, string.Format(Localized.WarningOnProjectFolderCreationErrorDescription, (sender as RecentsMenuItems).SelectedPath, (this.DataContext as Node).DisplayLabel));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Exception occurred on creating non existing project folder, Message: " + ex.Message);
                    }

                    if (node.Storage.FileOrFolderExists(path))
                    {
                        node.Paths = new string[] { path };
                        if (node.Location != NodeLocation.DESTINATIONS)
                        {
                            HandleDroppedDrive(BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Destinations);
                        }
                    }
                };
                // The Cancel button carries no action. Only the create button runs
                // createFolderAction.
                AlertDialog.Show(this, Localized.WarningOnNonExistingProjectFolderTitle, string.Format(Localized.WarningOnNonExistingProjectFolderDescription, (sender as RecentsMenuItems).SelectedPath, (this.DataContext as Node).DisplayLabel),
                                 new System.Tuple<string, bool, Action>[] { new Tuple<string, bool, Action>(Localized.AlertCancel, false, null),
                                                                            new Tuple<string, bool, Action>(Localized.CreateNonExistingProjectFolder, true, createFolderAction) }, null, false);
            }
        }

        /// <summary>
        /// The engine handles hiding the storage; this menu only passes the node's storage.
        /// </summary>
        void HideStorageClick(object sender, RoutedEventArgs e)
        {
            Node node = DataContext as Node;
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.HideStorage(node.Storage);
        }

        /// <summary>
        /// Maps the UNC root to the first free drive letter. When the helper returns null because
        /// no letter is free, nothing happens.
        /// </summary>
        void MapNetworkDriveClick(object sender, RoutedEventArgs e)
        {
            string freeDriveLetter;
            if ((freeDriveLetter = FenleNex.Win.SharedDependencies.Utilities.Volumes.NetworkPathHelper.GetFirstFreeDriveLetter()) != null)
            {
                NetworkPathHelper.MapNetworkDrive(freeDriveLetter, (DataContext as Node).Storage.RootPath);
            }
        }

        void DisconnectNetworkDriveClick(object sender, RoutedEventArgs e)
        {
            NetworkPathHelper.DisconnectNetworkDrive((DataContext as Node).Storage.RootPath);
        }

        /// <summary>
        /// Removes the UNC path from settings, the storage from the connected list, and this node
        /// from Unused. RemoveNetworkDriveMenuItemVisible limits this action to UNUSED nodes.
        /// </summary>
        void RemoveNetworkDriveClick(object sender, RoutedEventArgs e)
        {
            OffShootSettings.SettingProvider.Instance.RemoveUNCPath((DataContext as Node).Storage.RootPath);
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ConnectedStorage.Remove((DataContext as Node).Storage);
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Unused.Remove(DataContext as Node);
        }

        /// <summary>
        /// ItemsSource is first set to null so the control rebinds to the freshly built list. The
        /// header, list and separator are shown only when there are recent entries, and Clear is
        /// enabled only then. Each RecentSources read builds a new list.
        /// </summary>
        void SetSourceFolder_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            RecentSourcesMenu.ItemsSource = null;
            RecentSourcesMenu.ItemsSource = RecentSources;
            RecentSourceFoldersHeader.Visibility = RecentSources.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            RecentSourcesMenu.Visibility = RecentSourceFoldersHeader.Visibility;
            RecentSourcesSeperator.Visibility = RecentSourceFoldersHeader.Visibility;
            RecentSourcesClear.IsEnabled = RecentSources.Count > 0;
        }

        /// <summary>
        /// Same rebuild for destinations, using RecentDestinations.
        /// </summary>
        void SetDestinationFolder_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            RecentDestinationsMenu.ItemsSource = null;
            RecentDestinationsMenu.ItemsSource = RecentDestinations;
            RecentDestinationFoldersHeader.Visibility = RecentDestinations.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            RecentDestinationsMenu.Visibility = RecentDestinationFoldersHeader.Visibility;
            RecentDestinationsSeperator.Visibility = RecentDestinationFoldersHeader.Visibility;
            RecentDestinationsClear.IsEnabled = RecentDestinations.Count > 0;
        }

        /// <summary>
        /// Null arguments fall back to the generic pro title and description. The upgrade button's
        /// link appends the current licence product key.
        /// </summary>
        void OpenUpgradeProDialog(string alertProTitle = null, string alertProDescription = null)
        {
            if (alertProTitle == null)
            {
                alertProTitle = Localized.AlertProTitle;
            }
            if (alertProDescription == null)
            {
                alertProDescription = Localized.AlertProInfo;
            }
            Action learnMore = () =>
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/pro");
            };

            Action upgrade = () =>
            {
                BrowserHelper.OpenInDefaultBrowser("https://store.vendor.example/products/licenses/" + LicenseController.Instance.LicenseInformation.ProductKey);
            };

            Tuple<string, bool, Action, bool>[] buttons = {
                new Tuple<string, bool, Action, bool>(Localized.AlertOk, true, null, true),
                new Tuple<string, bool, Action, bool>(Localized.AlertLearnMore, false, learnMore, false),
                new Tuple<string, bool, Action, bool>(Localized.AlertUpgradePro, true, upgrade, true)
            };
            AlertDialog.Show(this, alertProTitle, alertProDescription, buttons);
        }

        /// <summary>
        /// Rebuilt on each open, so destinations added since the last open appear.
        /// </summary>
        void CascadeFrom_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            CascadeFromMenu.ItemsSource = null;
            CascadeFromMenu.ItemsSource = CurrentDestinations;
        }

        /// <summary>
        /// The clicked item carries the destination node. The engine makes this menu's node cascade
        /// from it.
        /// </summary>
        void CascadeFromClick(object sender, RoutedEventArgs e)
        {
            Node destination = (sender as CascadeMenuItems).CascadeFromNode;
            Node child = DataContext as Node;
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.SetCascadingFrom(destination, child);
        }

        /// <summary>
        /// The whole storage is verified by passing its name as the single path.
        /// </summary>
        void VerifyDiskClick(object sender, RoutedEventArgs e)
        {
            Node disk = DataContext as Node;
            VerifyDiskorFolders(new string[] { disk.Storage.Name });
        }

        /// <summary>
        /// Multiple folders may be chosen. A null result from cancel or rejection skips
        /// verification.
        /// </summary>
        void VerifyFolderClick(object sender, RoutedEventArgs e)
        {
            var paths = OpenDirectoryDialog(true);
            if (paths != null)
            {
                VerifyDiskorFolders(paths);
            }
        }

        /// <summary>
        /// Shows a searching dialog, has the engine collect legacy and ASC MHL files, and then
        /// waits an extra 2000 milliseconds before closing the dialog. If any ASC file is found and
        /// the pro option is off, the upgrade dialog is shown and nothing is verified, even if
        /// legacy files were found too.
        /// </summary>
        private async Task VerifyDiskorFolders(string[] paths)
        {
            var alertProgress = new AlertDialog(null, Localized.SearchingMhlTitle, "", new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertDismiss, false, 0) }, null, true);
            alertProgress.Show();
            (var legacymhlFiles, var ascmhlFiles) = await BusinessLogic.Engine.LANRINIAEngineProvider.Instance.FindMhlFiles(paths);
            await Task.Delay(2000);
            AlertDialog.CloseDialogObject(alertProgress);

            if (legacymhlFiles.Count == 0 && ascmhlFiles.Count == 0)
            {
                AlertDialog.ShowCustomDialog(null, Localized.NoMHLFoundTitle, Localized.NoMHLFoundDescription, new System.Tuple<string, bool, int>[] { new System.Tuple<string, bool, int>(Localized.AlertOk, true, 0) });
                return;
            }

            if (ascmhlFiles.Count > 0 && !OffShootSettings.SettingProvider.Instance.AllowProOption)
            {
                OpenUpgradeProDialog(Localized.AlertProVerificationTitle, Localized.AlertProVerificationInfo);
                return;
            }

            // The count is the sum of both lists; for example, 3 legacy and 2 ASC files report 5.
            // Verify returns 0, and only that code starts verification.
            int result = AlertDialog.ShowCustomDialog(null, Localized.VerificationStartTitle,  string.Format(Localized.VerificationStartDescription, legacymhlFiles.Count + ascmhlFiles.Count), new System.Tuple<string, bool, int>[] 
                                                      { new Tuple<string, bool, int>(Localized.AlertVerify, true, 0), new Tuple<string, bool, int>(Localized.AlertCancel, true, 1) });
            if (result == 0)
            {
                BusinessLogic.Engine.LANRINIAEngineProvider.Instance.MhlVerification(legacymhlFiles, ascmhlFiles, this.DataContext as Node);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling setter's property name. HasFirmwareUpdates is
        /// passed explicitly because it has no setter.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
