namespace FenleNex.Win.SharedDependencies.Utilities.FileSystem
{
    using System.Diagnostics;

    public static class FileFolderHelper
    {
        /// <summary>
        /// Opens the native file browser (Explorer) once per item, with the item selected.
        /// </summary>
        public static void ShowItemsInNativeFileBrowser(string[] items)
        {
            foreach (var item in items)
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item + "\"") { UseShellExecute = true });
            }
        }
    }
}
