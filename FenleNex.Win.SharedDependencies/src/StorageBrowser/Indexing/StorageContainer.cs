namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;

/// <summary>
/// Models a storage container which holds an <see cref="IIndexRoot"/> and an appropriate displayable label.
/// </summary>
public class StorageContainer : IStorageContainer
{
    /// <inheritdoc cref="IStorageContainer.Label"/>
    public string Label { get; set; }

    /// <inheritdoc cref="IStorageContainer.Type"/>
    public StorageContainerType Type { get; set; }

    /// <inheritdoc cref="IStorageContainer.IndexRoot"/>
    public IIndexRoot IndexRoot { get; set; }

    /// <summary>
    /// Creates a new instance of <see cref="StorageContainer"/>.
    /// </summary>
    /// <param name="label">The displayable label.</param>
    /// <param name="indexRoot">The <see cref="IIndexRoot"/></param>
    public StorageContainer(string label, StorageContainerType type, IIndexRoot indexRoot)
    {
        // Values are stored as given with no checks, so a null label or root passes straight
        // through to callers.
        Label = label;
        Type = type;
        IndexRoot = indexRoot;
    }
}
