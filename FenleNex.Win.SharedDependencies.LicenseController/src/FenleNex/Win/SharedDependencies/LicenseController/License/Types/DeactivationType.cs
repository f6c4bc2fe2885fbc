namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    /// <summary>
    ///     Describes deactivation types for activation
    /// </summary>
    public enum DeactivationType
    {
        /// <summary>
        ///     Activation is marked to be deactivated pending
        /// </summary>
        SOFT = 0,

        /// <summary>
        ///     Immediate deactivation
        /// </summary>
        HARD = 1
    }
}
