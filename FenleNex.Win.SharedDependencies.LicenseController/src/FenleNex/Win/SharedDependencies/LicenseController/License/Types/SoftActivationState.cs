namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    /// <summary>
    ///     Representation of soft deactivation state
    /// </summary>
    public enum SoftActivationState
    {
        /// <summary>
        ///     State is unknown
        /// </summary>
        UNKNOWN,

        /// <summary>
        ///     Soft deactivation has been marked pending
        /// </summary>
        ACTIVATIONPENDING,

        /// <summary>
        ///     Activation is still in place
        /// </summary>
        ACTIVATED,

        /// <summary>
        ///     Soft deactivation can not be marked pending when floating activation exists
        /// </summary>
        DEACTIVATED,

        /// <summary>
        ///     Soft deactivation has been ignored
        /// </summary>
        IGNORED,

        /// <summary>
        /// Soft activation deactivation not allowed until first hard deactivation
        /// </summary>
        NOTALLOWED
    }
}
