/*
 * Two operating modes; ONE_GB is numbered 0, so it is the default value.
 */
namespace Resources.Types
{
    public enum OffShootMode
    {
        ONE_GB,
        FULL
    }
}
