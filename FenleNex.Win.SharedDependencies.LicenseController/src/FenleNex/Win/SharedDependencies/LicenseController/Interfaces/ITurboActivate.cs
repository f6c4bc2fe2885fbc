using System.Windows.Controls;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

namespace FenleNex.Win.SharedDependencies.LicenseController.Interfaces;

/// <summary>
/// Full licensing surface: base checks, project-license operations and the key, trial and offline
/// actions.
/// </summary>
internal interface ITurboActivate : ITurboBase, IHLM
{
    /// validation rule for product key in wizards
    ValidationRule ProductKeyValidation { get; }

    /// <summary>
    ///     API homepage URL for activation
    /// </summary>
    string ApiHomeUrl { get; }

    /// <summary>
    ///     Useful for downloading updates
    /// </summary>
    string HomeUrl { get; }

    /// <summary>
    ///     Useful for migrating to platform spec updates
    /// </summary>
    string LoginHomeUrl { get; }

    /// <summary>
    /// A null key leaves the choice of key to the implementation; pass false for the event flag to
    /// suppress LicenseChangedEvent.
    /// </summary>
    Task<bool> ActivateLicense(string productKey = null, bool invokeLicenseChangedEvent = true);

    /// <summary>
    /// Erases the stored product key unless false is passed.
    /// </summary>
    Task<bool> DeactivateLicense(bool eraseProductKey = true, bool invokeLicenseChangedEvent = true);

    /// <summary>
    /// Takes the file name of an activation response produced offline.
    /// </summary>
    Task<bool> ActivateLicenseOffline(string activationResponseFileName, bool invokeLicenseChangedEvent = true);

    bool ProductKeyValid(string productKey);

    /// <summary>
    /// Starts the offline path; its response is later passed to ActivateLicenseOffline.
    /// </summary>
    Task<bool> RequestOfflineActivation(string productKey);

    Task<bool> DeactivateLicenseOffline(bool invokeLicenseChangedEvent = true);

    /// <summary>
    /// A null interval leaves the period to the implementation.
    /// </summary>
    void CheckLicensePeriodically(TimeSpan? interval = null);

    /// <summary>
    /// Set the eligibility flag to false to skip the trial eligibility check.
    /// </summary>
    Task<bool> ActivateTrial(string email, bool useIsEligibleForTrialCheck = true, bool invokeLicenseChangedEvent = true);

    Task<bool> RequestTrialMail(Dictionary<string, string> fields);

    void ClearLicense();

    void SetTrialMailRequested(string email);

    /// <summary>
    ///     Update contact information of lime account
    /// </summary>
    Task<bool> UpdateLicenseInformation(string email, string firstName, string lastName);
}
