/*
 * Lists the selection modes a storage browser can run in, from no selection to selecting several
 * sources.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants
{
    public enum ViewMode
    {
        NoSelection = 0,
        SingleFolderSelection = 1,
        SingleFolderSelectionFolderCreation = 2,
        SingleSelection = 3,
        MultiSelection = 4,
        MultiSourceSelection = 5
    }
}
