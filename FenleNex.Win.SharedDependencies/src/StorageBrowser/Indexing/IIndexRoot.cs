namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing
{
    /// <summary>
    /// The top directory of a storage container's index.
    /// </summary>
    public interface IIndexRoot : IIndexDirectory
    {
    }
}
