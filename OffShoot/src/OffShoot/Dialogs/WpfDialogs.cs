/*
 * Wraps the Windows API Code Pack open and save dialogs so that code on any thread can ask the
 * user for paths. Each method sets up a dialog and runs it synchronously on the given dispatcher.
 * It then checks the result against the file system. Open returns only paths that still exist as
 * the requested kind. Save returns a path only if its folder exists, and otherwise returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;

namespace OffShoot.Dialogs
{
    public class WpfDialogs
    {

        /// <summary>
        /// Returns an empty array on cancel. With folderBrowser true only existing directories are
        /// kept; otherwise only existing files are kept.
        /// </summary>
        public static string[] SelectItemsDialog(bool folderBrowser, string rootPath, bool multiSelect, Dispatcher dispatcher)
        {
            var dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = folderBrowser;
            dialog.Multiselect = multiSelect;
            dialog.AllowNonFileSystemItems = false;
            // An initial directory is set only for an existing path; otherwise the dialog chooses
            // where to start.
            if (FileFolderHelper.FileOrFolderExists(rootPath))
            {
                dialog.InitialDirectory = rootPath;
            }

            var selectedItems = new List<string>();
            Action displayDialog = () =>
            {
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    var selection = dialog.FileNames;
                    foreach (var item in selection)
                    {
                        if (folderBrowser && Directory.Exists(item))
                        {
                            selectedItems.Add(item);
                        }
                        if (!folderBrowser && File.Exists(item))
                        {
                            selectedItems.Add(item);
                        }
                    }
                }
            };
            // Invoke blocks until the dialog closes, so selectedItems is complete before it is
            // copied to an array.
            dispatcher.Invoke(DispatcherPriority.Normal, displayDialog);
            return selectedItems.ToArray();
        }

        public static string SaveFileDialog(string title, string rootPath, Dispatcher dispatcher, string defaultFileName = null)
        {
            var dialog = new CommonSaveFileDialog(title);
            dialog.DefaultFileName = defaultFileName;

            // If GetExtension throws, the dialog simply has no default extension; a null name
            // gives a null extension.
            try
            {
                dialog.DefaultExtension = Path.GetExtension(defaultFileName);
            }
            catch
            {
                // ignored
            }

            if (FileFolderHelper.FileOrFolderExists(rootPath))
            {
                dialog.InitialDirectory = rootPath;
            }

            // The lambda reuses defaultFileName as the result: it holds the chosen name on OK and
            // null on cancel.
            Action displayDialog = () =>
            {
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    defaultFileName = dialog.FileName;
                }
                else
                {
                    defaultFileName = null;
                }
            };
            dispatcher.Invoke(DispatcherPriority.Normal, displayDialog);
            try
            {
                // After a cancel, GetDirectoryName(null) is null, so Exists is false and the
                // method returns null. For example, C:\x\a.txt is returned only when C:\x exists.
                return Directory.Exists(Path.GetDirectoryName(defaultFileName)) ? defaultFileName : null;
            }
            catch
            {
                return null;
            }

        }


    }
}
