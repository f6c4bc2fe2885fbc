/*
 * Lists the selection modes a storage browser view can run in, from no selection to several
 * folders.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Constants
{
    public enum ViewMode
    {
        NoSelection,
        SingleFolderSelection,
        SingleFolderSelectionFolderCreation,
        SingleSelection,
        MultiSelection,
        MultiSourceSelection,
        MultiFolderSelection,
    }
}
