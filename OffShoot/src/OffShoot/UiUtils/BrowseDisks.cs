/*
 * Lets the user replace or split a source node's folders through a dialog, then hands the result
 * to the engine singleton. BrowseSourceFolder picks the dialog by storage kind: a validated shell
 * folder picker for local drives, or the storage browser for buckets. The AddSourceMode setting
 * and the Shift key decide the next step. The folders either become the node's new paths, or the
 * node is replaced by fresh sources built through HandlePathList. BrowseIngest always takes the
 * second route with items picked in the storage browser. Both entry points swallow every
 * exception.
 */
using BusinessLogic.Engine;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Exceptions;
using Microsoft.WindowsAPICodePack.Dialogs;
using OffShoot.Dialogs;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.Local;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using System.Windows;
using System.Windows.Input;

namespace OffShoot.UiUtils
{
    public static class BrowseDisks
    {
        public static void BrowseSourceFolder(Node node)
        {
            try
            {
                var shiftPressed = false;
                var paths = new List<string>();
                if (node.Storage is Drive)
                {
                    var setting = OffShootSettings.SettingProvider.Instance.GetValue<AddSourceMode>("AddSourceMode");
                    // A cancelled or rejected selection comes back as null; ToList then throws,
                    // the empty catch absorbs it, and nothing changes.
                    paths = OpenDirectoryDialog(true, node).ToList();
                    // shiftPressed means split into separate sources. With INDEPENDENT it is true
                    // unless Shift is held, and with COLLECTION only when Shift is held; any other
                    // setting leaves it false. The modifiers are read after the dialog has closed,
                    // so Shift must be down at that moment.
                    if (setting == AddSourceMode.INDEPENDENT)
                        shiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift;
                    else if (setting == AddSourceMode.COLLECTION)
                        shiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                }
                else if (node.Storage is Bucket)
                {
                    var containerList = new List<IStorageContainer> { (Bucket)node.Storage };
                    // A bucket allows only a single directory to be picked. A cancelled dialog
                    // returns null, which adds no path.
                    if (StorageBrowserDialog.ShowDialog(containerList, ViewMode.SingleFolderSelection, Localization.Localized.StorageBrowserSelectSource, UIDefines.AppIcon) is string path)
                        paths.Add(path);
                }

                if (paths.Count > 0)
                {
                    // The chosen folders are offered again under the node menu's recent folders.
                    paths.ForEach(path => OffShootSettings.SettingProvider.Instance.AddRecentSource(node.Storage.GetRelativePathFromRoot(path).Trim(Path.DirectorySeparatorChar)));

                    // Splitting: the node leaves whichever list holds it, then each folder becomes
                    // a new unlabelled source through HandlePathList.
                    if (shiftPressed)
                    {
                        if (node.Location == NodeLocation.SOURCES)
                        {
                            LANRINIAEngineProvider.Instance.Sources.Remove(node);
                            LANRINIAEngineProvider.Instance.TransferReviews.Remove(node);
                        }
                        else if (node.Location == NodeLocation.UNUSED)
                            LANRINIAEngineProvider.Instance.Unused.Remove(node);

                        LANRINIAEngineProvider.Instance.HandlePathList(LANRINIAEngineProvider.Instance.Sources,
                            paths.Select(path => (path, (string)null)).ToArray(),
                            true);
                    }
                    else
                    {
                        // Keeping: the node receives all selected folders as its paths; a node
                        // outside SOURCES is moved in through HandleDroppedDrive.
                        node.Paths = paths.ToArray();
                        if (node.Location == NodeLocation.SOURCES)
                            EventLogging.EventLogsProvider.Instance.SourceAdded(node.CalculatedSourceLabel, node.Paths);
                        else
                            HandleDroppedDrive(LANRINIAEngineProvider.Instance.Sources, node);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the storage browser rooted at the node's common path for a multi-item pick. It
        /// then replaces the node with one source per item, keeping each item's label. Only a node
        /// in SOURCES is removed first.
        /// </summary>
        public static void BrowseIngest(Node node)
        {
            try
            {
                var target = node;
                var containerList = new List<IStorageContainer> { new StorageContainer(target.Storage.VolumeName, StorageContainerType.LOCALDISK, new LocalIndexRoot(target.CommonPath, true)) };

                if (StorageBrowserDialog.ShowDialog(containerList, ViewMode.MultiSourceSelection, Localization.Localized.StorageBrowserSelectSources, UIDefines.AppIcon) != null)
                {
                    // Selections are read back from the index root the dialog worked on; .Result
                    // blocks until GetSelectedItems completes.
                    var indexList = ((IIndexDirectory)containerList[0].IndexRoot).GetSelectedItems().Result;
                    if (target.Location == NodeLocation.SOURCES)
                    {
                        LANRINIAEngineProvider.Instance.Sources.Remove(target);
                        LANRINIAEngineProvider.Instance.TransferReviews.Remove(target);
                    }

                    LANRINIAEngineProvider.Instance.HandlePathList(LANRINIAEngineProvider.Instance.Sources,
                        indexList.Select(item => (item.FullPath, item.LabelName)).ToArray(),
                        true
                    );
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the folder picker on the UI dispatcher and returns the chosen folders, or null on
        /// cancel or failed validation. Every folder must exist and start with the storage name.
        /// For example, with a storage named D:\, picking E:\Clips is rejected with a warning.
        /// </summary>
        private static string[] OpenDirectoryDialog(bool multiSelect, Node node)
        {
            string[] selectedPaths = null;
            var dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            dialog.Multiselect = multiSelect;
            dialog.AllowNonFileSystemItems = false;
            var root = node.Storage.Name;

            if (FileFolderHelper.FileOrFolderExists(node.CommonPath))
                dialog.InitialDirectory = node.CommonPath;
            else
                dialog.InitialDirectory = node.Storage.Name;

            Action action = delegate ()
            {
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    if (dialog.FileNames.Any(folder => !Directory.Exists(folder)))
                    {
                        AlertDialog.ShowDialog(null, Localization.Localized.WarningOnWrongFoldersTitle, Localization.Localized.WarningOnMissingFoldersDescription);
                        return;
                    }

                    if (dialog.FileNames.Any(folder => !folder.StartsWith(root)))
                    {
                        AlertDialog.ShowDialog(null, Localization.Localized.WarningOnWrongFoldersTitle, Localization.Localized.WarningOnWrongFoldersDescription);
                        return;
                    }

                    selectedPaths = dialog.FileNames.ToArray();
                }
            };
            // Invoke blocks until the action has run, so selectedPaths is set before it is
            // returned, even when called off the UI thread.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, action);

            return selectedPaths;
        }

        /// <summary>
        /// Passes the node to the engine with an empty path list when none is given. An
        /// InvalidNodeException is shown as an alert, while other exceptions reach the caller.
        /// </summary>
        private static void HandleDroppedDrive(AsyncObservableCollection<Node> nodeList, Node node, string[] stringList = null)
        {
            if (stringList == null)
                stringList = new string[] { };

            try
            {
                LANRINIAEngineProvider.Instance.HandleDroppedNode(nodeList, node, stringList);
            }
            catch (InvalidNodeException ine)
            {
                AlertDialog.ShowDialog(null, Localization.Localized.WarningInvalidNodeTitle, UserMessageBuilder.HandleInvalidNodeException(ine));
            }
        }
    }
}
