namespace FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces
{
    /// <summary>
    /// Settings store handed to the licence managers by their owner.
    /// </summary>
    public interface ISettingsProvider
    {
    }
}
