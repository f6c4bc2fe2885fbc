namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    /// <summary>
    ///     Activation/validation result states
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        ///     Product key is invalid.
        /// </summary>
        INVALID = 0,

        /// <summary>
        ///     Product key is valid but it has not been activated.
        /// </summary>
        UNLICENSED,

        /// <summary>
        ///     Trial has been requested
        /// </summary>
        TRIALREQUESTED,

        /// <summary>
        ///     Machine is in a valid trial period
        /// </summary>
        TRIAL,

        /// <summary>
        ///     Trial has been extended
        /// </summary>
        TRIALEXTENDED,

        /// <summary>
        ///     Trial has expired
        /// </summary>
        TRIALEXPIRED,

        /// <summary>
        ///     License is activated
        /// </summary>
        LICENSED,

        /// <summary>
        ///     License has expired
        /// </summary>
        LICENSEEXPIRED,

        /// <summary>
        ///     A device (machine ID) has been deactivated
        /// </summary>
        DEACTIVATED,

        /// <summary>
        ///     The activation for the license key has been revoked
        /// </summary>
        REVOKED,

        /// <summary>
        ///     License state is unknown
        /// </summary>
        UKNOWN,

        /// <summary>
        /// Implicit value 11, after UKNOWN. INVALID is the zero default, so an unset state reads as
        /// invalid. The other members count from 1 in declaration order, so reordering changes any
        /// stored number.
        /// </summary>
        OUT_OF_GRACE_PERIOD,
        /// <summary>
        /// The trials of this email on this machine are used up (read by the settings dialog).
        /// </summary>
        TRIALEMAILINSTANCEMAXREACHED,
        /// <summary>
        /// The trials of this email are used up (read by the settings dialog).
        /// </summary>
        TRIALEMAILMAXREACHED
    }
}
