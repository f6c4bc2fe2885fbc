using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DialogComponent;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels;

namespace FenleNex.Win.SharedDependencies.StorageBrowserDialog
{
    /// <summary>
    /// The storage browser in a modal window, over one or more storage containers.
    /// </summary>
    public partial class StorageBrowserDialog : Window
    {
        public StorageBrowserDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the browser on the first container and waits until the window is closed. On OK it
        /// returns what the view model handed back for the view mode (the selected path, the index
        /// root, or true); on Cancel or close it returns null.
        /// </summary>
        public static object ShowDialog(List<IStorageContainer> storageContainers, ViewMode viewMode, string title, ImageSource icon, Window owner = null, ViewOptions viewOptions = ViewOptions.None, Action<StorageBrowserEventArgs> action = null)
        {
            var dialogService = new DialogServiceComponent();
            var dialog = new StorageBrowserDialog
            {
                Title = title,
                Icon = icon
            };
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            dialogService.Dialog = dialog;
            dialog.DataContext = new StorageBrowserDialogViewModel(storageContainers, viewMode, viewOptions, action, dialogService);

            return dialog.ShowDialog() == true ? dialogService.DialogCallbackResult : null;
        }

        private void DialogKeyUp(object sender, KeyEventArgs e)
        {
            (DataContext as StorageBrowserDialogViewModel)?.HandleDialogKeyPress(e);
        }
    }
}
