/*
 * The common shape of index nodes: names, paths, a parent directory link and a selection state,
 * with property-change notification for data binding.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Indexing
{
    using FenleNex.Win.SharedDependencies.StorageBrowser.Entities;
    using System.ComponentModel;

    public interface IIndexItem : INotifyPropertyChanged
    {
        string Name { get; set; }
        string FullPath { get; set; }
        string RelativePath { get; }
        string LabelName { get; set; }
        IIndexDirectory Parent { get; set; }

        string GetPath();
        SelectionState SelectionState { get; set; }
    }
}
