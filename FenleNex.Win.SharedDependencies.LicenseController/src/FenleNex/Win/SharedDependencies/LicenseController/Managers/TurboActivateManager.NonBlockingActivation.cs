/*
 * Activates a license without blocking: it rejects missing user details, updates the license,
 * re-checks it under a lock, and reports success only when the check is not offline and an
 * updates-until date is set.
 */
using System.Net.Http;
using FenleNex.Win.SharedDependencies.LicenseController.License.Enums;
using FenleNex.Win.SharedDependencies.LicenseController.Properties;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.FileSystemManager;
using static System.String;
using static FenleNex.Win.SharedDependencies.LicenseController.License.Types.LicenseError;
using static FenleNex.Win.SharedDependencies.LicenseController.License.Enums.LicenseCheckFlags;
using static FenleNex.Win.SharedDependencies.Utilities.StringExtensions.StringHelper;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate
{
    public async Task<bool> ActivateNonBlockingAsync()
    {
        // Email, first name and last name are all required; any null or empty value stops
        // activation before the license is updated.
        if (AnyIsNullOrEmpty([LicenseInformation.Email, LicenseInformation.FirstName, LicenseInformation.LastName]))
        {
            AddLogMessage($"{Resources.ActivationFailed} {Resources.UserInformationIsEmpty}");
            return false;
        }

        if (!await UpdateLicense())
        {
            return false;
        }

        // The outcome of this check is read back from LicenseInformation below.
        await CheckLicenseWithLock(false, false);

        if (LicenseInformation.Error == OFFLINE)
        {
            return false;
        }

        // A check that is not offline but has no UpdatesUntil date still returns false.
        return LicenseInformation.UpdatesUntil.HasValue;
    }

    private enum ReadMeType
    {
        ActivationRequest,
        DeactivationRequest,
    }
}
