/*
 * Enumerates license failure causes; NONE marks no error.
 */
namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    /// <summary>
    ///     TurboActivate Exception states
    /// </summary>
    public enum LicenseError
    {
        NONE = 0,
        /// <summary>
        /// Members after NONE number implicitly, so TRIAL_NOT_ELIGIBLE is 1 and PERMISSION_ERROR is
        /// 17; inserting or reordering shifts them.
        /// </summary>
        TRIAL_NOT_ELIGIBLE,
        INVALID_KEY,
        KEY_NOT_FOUND,
        BLOCKED,
        VIRTUAL_MACHINE,
        ALREADY_ACTIVATED,
        NO_ACTIVATIONS_LEFT,
        ACTIVATE_PROJECT_LICENSE_FAILED,
        GENERAL,
        LIME_ERROR,
        OFFLINE,
        NO_LEASES_LEFT,
        SERVER_ERROR,
        LEASE_EXPIRED,
        DATETIME_TAMPERED,
        TLS_ERROR,
        PERMISSION_ERROR
    }
}
