namespace FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces
{
    /// <summary>
    /// A logger the shared components (licence managers, Hermes) write to without knowing the
    /// host's logging library.
    /// </summary>
    public interface IAbstractLogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
