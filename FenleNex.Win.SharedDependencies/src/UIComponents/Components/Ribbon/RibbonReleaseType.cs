/*
 * A build's release type; the ribbon asks for feedback for any but Stable.
 */
namespace FenleNex.Win.SharedDependencies.UIComponents.Components.Ribbon
{
    public enum RibbonReleaseType
    {
        Stable,
        Beta,
        Alpha
    }
}
