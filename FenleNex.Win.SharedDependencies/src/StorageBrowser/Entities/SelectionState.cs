/*
 * Tri-state selection value for an item: FALSE, INTERMEDIATE or TRUE.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Entities
{
    public enum SelectionState
    {
        FALSE,
        INTERMEDIATE,
        TRUE,
    }
}
