/*
 * Copies a storage container's label, type and index root into a bindable item for the dialog's
 * root list, and supplies an icon for it.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Utils;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels
{
    public class StorageContainerViewModel : IStorageContainer
    {
        public string Label { get; set; }
        public StorageContainerType Type { get; set; }
        public IIndexRoot IndexRoot { get; set; }

        /// <summary>
        /// Every container type, listed or not, maps to the same default folder icon.
        /// </summary>
        public BitmapImage ContrainerIcon
        {
            get
            {
                return this.Type switch
                {
                    StorageContainerType.LOCALDISK => IconLoader.GetDefaultFolder(),
                    StorageContainerType.LTO => IconLoader.GetDefaultFolder(),
                    StorageContainerType.S3 => IconLoader.GetDefaultFolder(),
                    _ => IconLoader.GetDefaultFolder()
                };
            }
        }

        /// <summary>
        /// Copies the three values once, so later reassignments on the source container's
        /// properties are not seen here.
        /// </summary>
        public StorageContainerViewModel(IStorageContainer storageContainer)
        {
            this.Label = storageContainer.Label;
            this.Type = storageContainer.Type;
            this.IndexRoot = storageContainer.IndexRoot;  
        }
    }
}
