/*
 * A storage source with a display label, a kind (LTO, LOCALDISK or S3) and an index root.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing
{
    using System;

    public interface IStorageContainer
    {
        string Label { get; }
        StorageContainerType Type { get; }
        IIndexRoot IndexRoot { get; }
    }

    public enum StorageContainerType
    {
        LTO,
        LOCALDISK,
        S3
    }
}
