using System;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;
using FenleNex.Win.SharedDependencies.Utilities.UserInterface;
using IBusinessLogic.Entities.Storage;

namespace IBusinessLogic.Entities.Nodes
{
    /// <summary>
    /// What the app's node tiles ask of a node besides its labels and paths.
    /// </summary>
    public partial class Node
    {
        private bool _transferred;

        /// <summary>
        /// The free space on the node's storage.
        /// </summary>
        public long BytesAvailable => Storage.BytesAvailable;

        /// <summary>
        /// Every transfer from this node has ended (the engine sets it when the last one of its
        /// group ends).
        /// </summary>
        public bool Transferred
        {
            get => _transferred;
            set
            {
                if (_transferred != value)
                {
                    _transferred = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A custom label that is empty or the same as the standard label is no custom label: it
        /// is dropped, so the node shows its auto or standard label again.
        /// </summary>
        public void ValidateCustomLabelAgainstStandardLabel(string customLabel)
        {
            if (string.IsNullOrWhiteSpace(customLabel) || customLabel.Trim() == StandardLabel)
            {
                CustomLabel = null;
            }
        }

        /// <summary>
        /// Shows the node's paths in the file browser (the storage itself when they are gone); a
        /// bucket opens in the storage browser.
        /// </summary>
        public void ShowInExplorer()
        {
            if (Storage is Drive)
            {
                if (Paths != null && Paths.Length > 0 && Array.TrueForAll(Paths, FileFolderHelper.FileOrFolderExists))
                {
                    FileFolderHelper.ShowItemsInNativeFileBrowser(Paths);
                }
                else
                {
                    ProcessHelper.StartProcess("Explorer.exe", Storage.Name);
                }
            }
            else if (Storage is Bucket bucket)
            {
                StorageBrowserDialog.ShowDialog([bucket], ViewMode.NoSelection, Storage.Name, IconHelper.GetIconForFile(Environment.ProcessPath), null);
            }
        }
    }
}
