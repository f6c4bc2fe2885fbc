/*
 * Disk access kind: optical drives report ReadOnly, other drives ReadWrite.
 */
namespace FenleNex.Win.SharedDependencies.Utilities.Hardware
{
    public enum AccessType
    {
        Normal,
        ReadOnly,
        ReadWrite
    }
}
