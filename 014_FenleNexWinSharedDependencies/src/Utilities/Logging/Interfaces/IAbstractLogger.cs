namespace FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces
{
    /// <summary>
    /// Logger handed to the licence managers by their owner.
    /// </summary>
    public interface IAbstractLogger
    {
    }
}
