/*
 * Holds one storage entry for the browser, made of a display label, the kind of storage and the
 * root of its index tree. All three can be changed after construction.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    public class LocalStorageContrainer : IStorageContainer
    {
        public string Label { get; set; }

        public StorageContainerType Type { get; set; }

        public IIndexRoot IndexRoot { get; set; }

        public LocalStorageContrainer(string label, StorageContainerType type, IIndexRoot indexRoot)
        {
            this.Label = label;
            this.Type = type;
            this.IndexRoot = indexRoot;
        }

    }
}
