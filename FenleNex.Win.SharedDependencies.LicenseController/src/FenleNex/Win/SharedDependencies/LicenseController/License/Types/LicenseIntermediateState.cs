namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    /// <summary>
    ///     Intermediate state of the license right before it is being used
    /// </summary>
    public enum LicenseIntermediateState
    {
        /// <summary>
        /// NONE is the default; DEACTIVATED carries no matching process step.
        /// </summary>
        NONE = 0,
        TRIALREQUESTED = 1,
        TRIALSTARTED = 2,
        TRIALEXTENDED = 3,
        DEACTIVATED = 4,
    }
}
