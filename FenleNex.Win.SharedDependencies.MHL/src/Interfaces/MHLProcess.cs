/*
 * Process kinds with fixed numeric values: in-place 0, transfer 1, flatten 2.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    public enum MhlProcess
    {
        IN_PLACE = 0,
        TRANSFER = 1,
        FLATTEN = 2
    }
}
