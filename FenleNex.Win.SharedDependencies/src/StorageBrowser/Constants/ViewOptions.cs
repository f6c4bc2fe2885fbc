/*
 * Defines independent on/off view settings for the storage browser as bits of a single value.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Constants
{
    using System;

    /// <summary>
    /// Each member is a distinct bit, so options combine with |. For example, ShowFolders |
    /// ShowFiles equals 128 + 256 = 384.
    /// </summary>
    [Flags]
    public enum ViewOptions
    {
        None = 0,
        TextPreview = 1 << 0,
        HiddenFiles = 1 << 1,
        ReportGeneration = 1 << 2,
        HideOkCancelControls = 1 << 3,
        ShowInExplorer = 1 << 4,
        DescendingItems = 1 << 5,
        OnlyLocal = 1 << 6,
        ShowFolders = 1 << 7,
        ShowFiles = 1 << 8,
        FileFolderSearch = 1 << 9,
        DefaultFile = 1 << 10,
    }
}
