/*
 * Drives the action menu for one Node, which every handler reads from DataContext and assumes to
 * be a Node. Assignment actions set node.Paths from a folder picker, the storage browser or a
 * recent-folder entry, then hand the node to the engine's HandleDroppedNode with the Sources,
 * Destinations or Unused collection. The label and sanitize items get their enabled state from
 * flags that are recomputed whenever the menu opens or is clicked, and PropertyChanged pushes the
 * changes to bindings. Sanitizing needs a running RalleLor service and two confirmations before
 * the drive is sanitized.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using BusinessLogic.Engine;
using HedgeSettings;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Exceptions;
using log4net;
using LongPath;
using Microsoft.WindowsAPICodePack.Dialogs;
using RalleLor;
using Utilities.ExtendedClasses;
using Utilities.FileSystem;
using Utilities.FileSystem.FileFolder;
using static Localization.Hedge;
using static RalvaRel.Dialogs.AlertDialog;
using RalvaRel.UiUtils;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent;
using Utilities.Browser;
using System.Runtime.CompilerServices;

namespace RalvaRel
{
    /// <summary>
    /// Interaction logic for NodeEntityMenu.xaml
    /// </summary>
    public partial class NodeEntityMenu : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// One logger per declaring type, shared by every instance of the menu.
        /// </summary>
        private static readonly ILog m_Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised with null event args, so listeners must not read the args.
        /// </summary>
        public event EventHandler EditDiskLabelClicked;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Backing fields for the enabled flags, written only through the properties so that each
        /// change raises PropertyChanged.
        /// </summary>
        private bool m_LabelMenuItemEnabled;
        private bool m_SanitizeMenuItemEnabled;

        /// <summary>
        /// Builds a new list from the settings on every read, pairing each stored path with the
        /// current storage root; it throws if DataContext is not a Node.
        /// </summary>
        public List<RecentFolder> RecentSources
        {
            get
            {
                return HedgeSettings.SettingProvider.Instance.RecentSources
                    .Select(path => new RecentFolder((DataContext as Node).Storage.RootPath, path))
                    .ToList();
            }
        }

        /// <summary>
        /// Same as RecentSources, but each entry is marked Exists = true without touching the disk;
        /// the real existence check happens in RecentDestinationSelected.
        /// </summary>
        public List<RecentFolder> RecentDestinations
        {
            get
            {
                return HedgeSettings.SettingProvider.Instance.RecentDestinations
                    .Select(path => new RecentFolder((DataContext as Node).Storage.RootPath, path) { Exists = true })
                    .ToList();
            }
        }

        public bool LabelMenuItemVisible
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The setter notifies only on a real change, so reassigning the same value does not
        /// refresh the bindings.
        /// </summary>
        public bool LabelMenuItemEnabled
        {
            get
            {
                return m_LabelMenuItemEnabled;
            }
            set
            {
                if (value != m_LabelMenuItemEnabled)
                {
                    m_LabelMenuItemEnabled = value;

                    NotifyPropertyChanged("LabelMenuItemEnabled");
                }
            }
        }

        public bool SanitizeMenuItemEnabled
        {
            get
            {
                return m_SanitizeMenuItemEnabled;
            }
            set
            {
                if (value != m_SanitizeMenuItemEnabled)
                {
                    m_SanitizeMenuItemEnabled = value;

                    NotifyPropertyChanged("SanitizeMenuItemEnabled");
                }
            }
        }

        public NodeEntityMenu()
        {
            InitializeComponent();
        }

        //Set the menu to be the contextmenu (for uimenu view)
        public void SetAsContextMenu()
        {
            // Shrinking the menu bar and border to zero hides the strip but keeps the Menu in the
            // tree, so ShowMenu can still open its first item's submenu.
            Menu.Width = 0.0;
            Menu.Height = 0.0;
            Border.Width = 0.0;
            Border.Height = 0.0;


        }

        /// <summary>
        /// Refreshes both flags before opening, so the submenu shows the node's current state; it
        /// assumes the first item is a MenuItem.
        /// </summary>
        public void ShowMenu()
        {
            SetLabelMenuItemEnabled();
            SetSanitizeMenuItemEnabled();
            (Menu.ItemContainerGenerator.Items[0] as MenuItem).IsSubmenuOpen = true;
        }

        private void SetLabelMenuItemEnabled()
        {
            var node = DataContext as Node;
            // Enabled unless the node is conflicted, and, when a workflow with a source review
            // exists, only if its label pattern is not used. For example, WorkFlow and
            // SourceReview set and LabelPatternIsUsed true gives false.
            LabelMenuItemEnabled = (node.Location != NodeLocation.NODE_LOCATION_CONFLICTED)
                                    && (node.WorkFlow == null || node.WorkFlow.SourceReview == null || !node.WorkFlow.LabelPatternIsUsed);
        }

        private void SetSanitizeMenuItemEnabled()
        {
            var storage = (DataContext as Node).Storage;
            // Disabled only while the storage is not mounted or is already being sanitized; every
            // other processing state enables it.
            SanitizeMenuItemEnabled = (storage.ProcessingState != StorageProcessingState.NotMounted)
                                && (storage.ProcessingState != StorageProcessingState.BeingSanitized);
        }

        //OpenInExplorerClick is also called from the figure icon
        private void OpenInExplorerClick(object sender, RoutedEventArgs e)
        {
            (DataContext as Node).ShowInExplorer();
        }

        private void EditDiskLabelClick(object sender, RoutedEventArgs e)
        {
            EditDiskLabelClicked?.Invoke(this, null);
        }

        private void EjectClick(object sender, RoutedEventArgs e)
        {
            (DataContext as Node).Storage.Eject(out string error);
        }

        private void SanitizeClick(object sender, RoutedEventArgs e)
        {
            var drive = (DataContext as Node).Storage as Drive;

            // A stopped service gets one restart attempt, and the UI thread blocks on the async
            // start until it completes; other non-running states are not retried.
            if (RalleLorProvider.Instance.ServiceState == ServiceState.Stopped)
            {
                // Attempt to restart the service
                Task.Run(async () => await RalleLorProvider.Instance.StartServiceASync()).Wait();
            }

            // Checked after the restart attempt; anything but Running shows an error with a single
            // dismiss button, logs the state and aborts.
            if (RalleLorProvider.Instance.ServiceState != ServiceState.Running)
            {
                ShowCustomDialog(
                    null, 
                    string.Empty, 
                    Localization.Hedge.SettingsIntegrationRallelorError, 
                    new Tuple<string, bool, int>[]
                    {
                        new Tuple<string, bool, int>(Localization.Hedge.AlertDismiss, false, 0)
                    });

                m_Logger.Info($"Cannot sanitize {drive.RootPath}. RalleLor Service status: {RalleLorProvider.Instance.ServiceState}");
                return;
            }

            // Built before the confirmations but shown only after the sanitize has started.
            var alertProgress = new Dialogs.AlertDialog(
                null,
                string.Format(Localization.Hedge.SanitizeProgressTitle, drive.VolumeName),
                Localization.Hedge.SanitizeProgressDescription,
                new Tuple<string, bool, int>[]
                {
                        new Tuple<string, bool, int>(Localization.Hedge.AlertDismiss, false, 0)
                },
                null,
                true);

            // Close the dialog once sanitizing is done
            RalleLorProvider.Instance.SanitizeFinished += (s, args) =>
            {
                // The handler is attached to the shared provider's event, so whatever finish
                // signal it raises closes this dialog.
                alertProgress.Close();
            };

            // Each tuple carries the code the dialog returns: Sanitize 0, Learn More 2, Cancel 1.
            // The checks below branch on these codes.
            var result = ShowCustomDialog(
                                null,
                                string.Format(WarningOnSanitizeDiskTitle, drive.VolumeName),
                                $"{WarningOnSanitizeDiskDescription1}\n\n" +
                                $"{string.Format(WarningOnSanitizeDiskDescription2, drive.VolumeName)}",
                                new Tuple<string, bool, int>[]
                                 {
                                     new Tuple<string, bool, int>(AlertButtonSanitizeDisk, true, 0),
                                     new Tuple<string, bool, int>(LearnMoreButton, true, 2),
                                     new Tuple<string, bool, int>(AlertCancel, false, 1),
                                 });

            if (result == 0) // Hard Confirm
            {
                // A second, explicit confirmation; only its code 0 goes on to sanitize, and Cancel
                // (1) leaves the drive untouched.
                var result2 = ShowCustomDialog(null, string.Format(WarningOnSanitizeDiskTitle, drive.VolumeName),
                                    string.Format(WarningOnSanitizeDiskDescription3, drive.VolumeName),
                                   new Tuple<string, bool, int>[]
                                    {
                                new Tuple<string, bool, int>(AlertButtonConfirmSanitizeDisk, false, 0),
                                new Tuple<string, bool, int>(AlertCancel, false, 1)
                                    });

                if (result2 == 0) // Confirmed
                {
                    // Sanitizing starts before the progress dialog opens, and SanitizeFinished
                    // later closes that dialog.
                    drive.Sanitize();
                    alertProgress.Show();
                }
            }
            else if (result == 2) // Learn More
            {
                // Opens the integration help page and ends without sanitizing.
                BrowserHelper.OpenInDefaultBrowser("https://docs.vendor.example/integrations/rallelor");
            }
        }

        private void BrowseSourceFolderClick(object sender, RoutedEventArgs e)
        {
            // Use the current path
            try
            {
                // Stays null when the storage is neither Drive nor Bucket, so nothing changes. Any
                // exception from the dialogs or the assignment is swallowed by the empty catch,
                // with no log.
                string[] paths = null;
                var drive = (DataContext as Node).Storage as Drive;

                if (drive != null)
                {
                    // Drives use the native folder picker with multi-select, limited to this
                    // storage.
                    paths = this.OpenDirectoryDialog(true);
                }
                else
                {
                    var bucket = (DataContext as Node).Storage as Bucket;

                    if (bucket != null)
                    {
                        // Buckets use the storage browser in folder mode; a result that is not a
                        // string array throws InvalidCastException, which the catch swallows.
                        paths = (string[])StorageBrowserDialog.ShowDialog(
                                bucket.IndexRoot, 
                                Constants.ViewMode.Folders,
                                StorageBrowserSelectSource,
                                UIDefines.AppIcon);
                    }
                }

                // A cancelled or empty selection leaves the node as it was.
                if (paths != null && paths.Length > 0)
                {
                    var currentNode = (DataContext as Node);

                    // After changing the path property
                    // from Unused -> Source or Source -> Unused
                    // It updates the current active existing project based on one of the new source folders
                    // -> This also updates the current source label             
                    currentNode.Paths = paths;

                    // perform full dnd after location is updated:
                    // collection update is required for path scan and eject functions
                    // not needed for Unused
                    if (currentNode.Location != NodeLocation.NODE_LOCATION_UNASSIGNED)
                    {
                        // Re-runs the drop handling into Sources so that the engine collections
                        // reflect the new paths.
                        this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Sources);
                    }
                }
            }
            catch
            {

            }
        }

        private void BrowseDestinationFolderClick(object sender, RoutedEventArgs e)
        {
            // As with the source browse, any failure is swallowed and the node keeps its paths.
            try
            {
                string[] paths = null;

                var drive = (DataContext as Node).Storage as Drive;

                if (drive != null)
                {
                    // Destinations allow only a single folder.
                    paths = this.OpenDirectoryDialog(false);
                }
                else
                {
                    var bucket = (DataContext as Node).Storage as Bucket;

                    if (bucket != null)
                    {
                        // The read-write folder mode is used for destinations, and the single
                        // selection comes back as one object turned into a string.
                        var selection = StorageBrowserDialog.ShowDialog(
                                bucket.IndexRoot,
                                Constants.ViewMode.FoldersReadWrite,
                                StorageBrowserSelectDestination,
                                UIDefines.AppIcon)?.ToString();

                        if (!string.IsNullOrEmpty(selection))
                        {
                            // A trailing backslash is trimmed, so a selection ending in "Shoot\"
                            // becomes "Shoot".
                            paths = new string[] { selection.TrimEnd('\\') };
                        }
                    }
                }

                if (paths != null && paths.Length > 0)
                {
                    var currentNode = (DataContext as Node);

                    // After changing the path property
                    // from Unused -> Destination or Destination -> Unused
                    // It updates the current active existing project based on the destination folder
                    // -> This also updates the current destination label
                    currentNode.Paths = paths;

                    // perform full dnd after location is changed:
                    // collection update is required for space calculations and eject functions
                    // not needed for Unused
                    if (currentNode.Location != NodeLocation.NODE_LOCATION_CONFLICTED)
                    {
                        // Re-runs the drop handling into Destinations after the paths change.
                        this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Destinations);
                    }
                }
            }
            catch
            {

            }
        }

        private void SetAsSourceFolderClick(object sender, RoutedEventArgs e)
        {
            // The three "set as" items pass no paths; HandleDroppedDrive substitutes an empty
            // array.
            this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Sources);
        }

        private void SetAsDestinationFolderClick(object sender, RoutedEventArgs e)
        {
            this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Destinations);
        }

        private void SetAsUnusedClick(object sender, RoutedEventArgs e)
        {
            this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Unused);
        }

        /// <summary>
        /// A null stringList becomes an empty array before the engine call. InvalidNodeException
        /// becomes an alert built from the exception, and any other exception reaches the caller.
        /// </summary>
        private void HandleDroppedDrive(AsyncObservableCollection<Node> nodeList, string[] stringList = null)
        {
            if (stringList == null)
            {
                stringList = new string[] { };
            }

            try
            {
                LANRINIAEngineProvider.Instance.HandleDroppedNode(nodeList, 
                    this.DataContext as Node, stringList);
            }
            catch (InvalidNodeException ex)
            {
                Dialogs.AlertDialog.ShowDialog(
                    this,
                    WarningInvalidNodeTitle, 
                    UserMessageBuilder.HandleInvalidNodeException(ex),
                    MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Returns the chosen folders, or null on cancel or when the selection fails validation.
        /// </summary>
        protected string[] OpenDirectoryDialog(bool multiSelect)
        {
            string[] selectedPaths = null;

            var dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            dialog.Multiselect = multiSelect;
            dialog.AllowNonFileSystemItems = false;

            var node = this.DataContext as Node;
            // The storage Name is both the fallback start folder and the prefix that every chosen
            // folder must start with.
            var root = node.Storage.Name;

            // Starts at the node's CommonPath when it exists on disk, otherwise at the storage
            // Name.
            if (global::Utilities.FileSystem.FileFolderHelper.FileOrFolderExists(node.CommonPath))
            {
                dialog.InitialDirectory = node.CommonPath;
            }
            else
            {
                dialog.InitialDirectory = node.Storage.Name;
            }

            Action action = delegate {

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    // Check base cases
                    if (dialog.FileNames.Any(folder => !LongPath.Directory.Exists(folder)))
                    {
                        Dialogs.AlertDialog.ShowDialog(
                            this,
                            WarningOnWrongFoldersTitle,
                            WarningOnMissingFoldersDescription,
                            MessageBoxButton.OK);
                        return;
                    }

                    // The prefix test is case-sensitive (string.StartsWith without options), so a
                    // folder outside the storage rejects the whole selection.
                    if (dialog.FileNames.Any(folder => !folder.StartsWith(root)))
                    {
                        Dialogs.AlertDialog.ShowDialog(
                            this,
                            WarningOnWrongFoldersTitle,
                            WarningOnWrongFoldersDescription,
                            MessageBoxButton.OK);
                        return;
                    }
                    selectedPaths = dialog.FileNames.ToArray();
                }
            };

            // Dispatcher.Invoke runs the action synchronously on the UI thread, so selectedPaths
            // is final when it is returned, whichever thread called.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, action);

            return selectedPaths;
        }

        //Update the menu on click
        private void Menu_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            (DataContext as Node).Storage.IsNew = false;

            // remove all stickers on click
            this.SetLabelMenuItemEnabled();
            // Recomputed on preview mouse-down, before the menu handles the click, so the items
            // open with current enabled states.
            this.SetSanitizeMenuItemEnabled();
        }

        private void Menu_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            (DataContext as Node).Storage.IsNew = false;

            // remove all stickers on click
            this.SetLabelMenuItemEnabled();
            // Same refresh as the left-button handler, for context-menu opening.
            this.SetSanitizeMenuItemEnabled();
        }

        private void ClearRecentSources(object sender, RoutedEventArgs e)
        {
            // Clears the persisted list; the submenu shows the change the next time it opens,
            // because it rebuilds then.
            SettingProvider.Instance.ClearRecentSources();
        }
        
        private void ClearRecentDestinations(object sender, RoutedEventArgs e)
        {
            SettingProvider.Instance.ClearRecentDestinations();
        }

        private void RecentSourceSelected(object sender, RoutedEventArgs e)
        {
            var node = this.DataContext as Node;
            // Recent entries are relative; GetFullPath resolves them against this node's storage,
            // and the single result replaces all current paths.
            node.Paths = new string[] { node.Storage.GetFullPath((sender as RecentsMenuItems).SelectedPath) };
            
            // perform full dnd after location is updated:
            // collection update is required for path scan and eject functions
            // not needed for Unused
            if (node.Location != NodeLocation.NODE_LOCATION_UNASSIGNED)
            {
                // Unassigned nodes skip the drop handling, as in the source browse.
                this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Sources);
            }
        }

        private void RecentDestinationSelected(object sender, RoutedEventArgs e)
        {
            var node = this.DataContext as Node;
            var path = node.Storage.GetFullPath((sender as RecentsMenuItems).SelectedPath);

            var bucket = (node.Storage as Bucket);

            // Append the project folder path if available
            if (bucket != null && !string.IsNullOrEmpty(bucket.OptionalPath))
            {
                // The bucket's project folder is prepended with a backslash; OptionalPath "Proj"
                // and path "A" give "Proj\A".
                path = $"{bucket.OptionalPath}\\{path}";
            }

            // An existing folder is assigned at once; otherwise the user is asked whether to
            // create it.
            if (node.Storage.FileOrFolderExists(path))
            {
                node.Paths = new string[] { path };

                // perform full dnd after location is changed:
                // collection update is required for space calculations and eject functions
                // not needed for Unused
                if (node.Location != NodeLocation.NODE_LOCATION_CONFLICTED)
                {
                    this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Destinations);
                }
            }
            else
            {
                // Runs only if the user picks the create button. A creation error is logged, and
                // the existence re-check then decides whether the paths are assigned.
                Action action = () =>
                {
                    try
                    {
                        node.Storage.CreateFolderIfNotExists(path);
                    }
                    catch (Exception ex)
                    {
                       m_Logger.Error($"Exception occurred on creating non existing project folder, Message: {ex.Message}");
                    }

                    // Update if successfull
                    if (node.Storage.FileOrFolderExists(path))
                    {
                        node.Paths = new string[] { path };

                        // perform full dnd after location is changed:
                        // collection update is required for space calculations and eject functions
                        // not needed for Unused
                        if (node.Location != NodeLocation.NODE_LOCATION_CONFLICTED)
                        {
                            this.HandleDroppedDrive(LANRINIAEngineProvider.Instance.Destinations);
                        }
                    }
                };

                // Cancel carries a null action, so dismissing does nothing; the create button
                // carries the deferred action.
                RalvaRel.Dialogs.AlertDialog.Show(this,
                    WarningOnNonExistingProjectFolderTitle,
                    string.Format(
                        WarningOnNonExistingProjectFolderDescription,
                        (sender as RecentsMenuItems).SelectedPath,
                        (this.DataContext as Node).DisplayLabel),
                    new Tuple<string, bool, Action>[]
                    {
                        new Tuple<string, bool, Action>(AlertCancel, false, null),
                        new Tuple<string, bool, Action>(CreateNonExistingProjectFolder, true, action)
                    },
                    null);
            }         
        }

        private void HideDiskClick(object sender, RoutedEventArgs e)
        {
            var node = this.DataContext as Node;
            // The storage is passed as a Drive, which is null for other storage types.
            LANRINIAEngineProvider.Instance.HideDisk(node.Storage as Drive);
        }

        private void SetSourceFolder_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Reload the list
            RecentSourcesMenu.ItemsSource = null;
            // Clearing ItemsSource first makes the menu rebuild from the new list; each read of
            // RecentSources builds another list from the settings.
            RecentSourcesMenu.ItemsSource = RecentSources;
            // The header, list and separator show only when recent entries exist, and the clear
            // item is disabled when the list is empty.
            RecentSourceFoldersHeader.Visibility = RecentSources.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RecentSourcesMenu.Visibility = RecentSourceFoldersHeader.Visibility;
            RecentSourcesSeperator.Visibility = RecentSourceFoldersHeader.Visibility;
            RecentSourcesClear.IsEnabled = RecentSources.Count > 0;
        }
        private void SetDestinationFolder_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Reload the list
            RecentDestinationsMenu.ItemsSource = null;
            // Same rebuild as the source submenu, using the destination recent list.
            RecentDestinationsMenu.ItemsSource = RecentDestinations;
            RecentDestinationFoldersHeader.Visibility = RecentDestinations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RecentDestinationsMenu.Visibility = RecentDestinationFoldersHeader.Visibility;
            RecentDestinationsSeperator.Visibility = RecentDestinationFoldersHeader.Visibility;
            RecentDestinationsClear.IsEnabled = RecentDestinations.Count > 0;
        }

        /// <summary>
        /// The setters pass the property name explicitly; CallerMemberName fills it only when the
        /// name is omitted.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
