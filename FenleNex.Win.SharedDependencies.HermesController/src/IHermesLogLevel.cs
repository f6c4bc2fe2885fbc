/*
 * Declares the Hermes log levels, Error (0), Warning and Info, inherited by both controller
 * interfaces.
 */
namespace FenleNex.Win.SharedDependencies.HermesController
{
    public interface IHermesLogLevel
    {
        public enum HermesLogLevel
        {
            Error,
            Warning,
            Info
        }
    }
}
