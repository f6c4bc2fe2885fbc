/*
 * Names the browser's event kinds; GenerateReport is the only one defined.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Constants
{
    public enum EventType
    {
        GenerateReport,
    }
}
