using System;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.UpdateController;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    /// <summary>
    ///     Operations of the license controller used by the LicenseWizard
    /// </summary>
    public interface ILicenseWizardController
    {
        /// <summary>
        /// Narrow view for the wizard, which only sees key, trial, deactivation and owner updates.
        /// </summary>
        LicenseInformation LicenseInformation { get; }

        event EventHandler LicenseChangedEvent;

        VersionInformation AllowedVersion { get; }

        Task<bool> ActivateLicense(string key);

        Task<bool> ActivateTrial(string email);

        Task<bool> DeactivateLicense();

        Task<bool> UpdateLicenseInformation(string email, string first, string last);
    }

    #region "Constants & Enums"

    /// <summary>
    ///     The possible steps in the LicenseWizard process. When setting this value,
    ///     the content of the current step will be updated
    /// </summary>
    public enum LicenseInformationStep
    {
        /// <summary>
        /// The numeric values are explicit, so keep them stable wherever steps are stored or
        /// compared by number.
        /// </summary>
        TrialOrActivate = 0,
        RequestTrial = 1,
        ActivateLicense = 2,
        AnonymousLicense = 3,
        InvalidOrOutdated = 4,
        ExtendOrRollback = 5,
        UpgradeLicense = 6,
        /// <summary>
        /// Setting the step refreshes the wizard content, so every value needs matching step
        /// content.
        /// </summary>
        Expired = 7
    }

    /// <summary>
    ///     Represents the outcome of the wizard, either the user cancelled or succeeded
    /// </summary>
    public enum LicenseWizardOutcome
    {
        /// <summary>
        /// Succeeded is the zero default, so an unset outcome reads as success.
        /// </summary>
        Succeeded = 0,
        Cancelled = 1
    }

    /// <summary>
    ///     User actions in the wizard, like activation, trial or update
    /// </summary>
    public enum LicenseWizardOperation
    {
        /// <summary>
        /// Activation is the zero default for an unset operation.
        /// </summary>
        Activation = 0,
        Trial = 1,
        OwnerUpdate = 2,
        Deactivation = 3
    }

    #endregion
}
