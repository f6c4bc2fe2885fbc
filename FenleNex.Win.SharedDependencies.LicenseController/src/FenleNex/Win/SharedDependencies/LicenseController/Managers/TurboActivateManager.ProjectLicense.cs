/*
 * Drives project-license handling through the TurboActivate library: refreshing license fields
 * before an update check, and activating a project license and then deriving its state, expiry and
 * update window. Both methods read and write the shared LicenseInformation object, so later steps
 * act on the LicenseState and PaidUpdatesState written by earlier ones. The update check consults
 * allowed-version information only once the license is neither unlicensed nor marked with invalid
 * paid updates.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.UpdateController;
using wyDay.TurboActivate;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
    {
        #region Public Methods

        public async Task CheckForUpdatesWithStatus(bool online)
        {
            // The argument is the inverse of online, so an offline check asks for the fields to be
            // processed offline.
            await ProcessLicenseFields(!online);
            if (CollectionHelper.In(LicenseInformation.LicenseState, new[] { LicenseState.UNLICENSED }))
            {
                return;
            }

            if (LicenseInformation.PaidUpdatesState == PaidUpdatesState.INVALID)
            {
                return;
            }

            // The previous AllowedVersion is passed in and replaced, together with the update
            // cutoff date and closed-beta flag read from the license.
            AllowedVersion = await _getAllowedVersionInformation(AllowedVersion, LicenseInformation.UpdatesUntil, LicenseInformation.ClosedBeta);
            // Both conditions must hold to promote paid updates to PROJECT; otherwise the existing
            // state is left unchanged.
            if (AllowedVersion.RunningVersionAllowedToRun && AllowedVersion.AllowedToUpdateToLatestVersion)
            {
                LicenseInformation.PaidUpdatesState = PaidUpdatesState.PROJECT;
            }
        }

        #endregion Public Methods

        #region Private\Internal Methods

        /// <summary>
        /// When processingStoredLicense is true, no new activation or genuineness call is made and
        /// only the stored license fields are evaluated.
        /// </summary>
        private async Task ActivateProjectLicenseWithLock(bool processingStoredLicense)
        {
            string expirationDate = null;
            bool expirationDateParsed = false;
            if (string.IsNullOrEmpty(expirationDate))
            {
                // A Validity of -1 or lower skips activation and marks paid updates as INVALID,
                // yet the license state still becomes LICENSED below.
                if (LicenseInformation.Validity > -1)
                {
                    if (!processingStoredLicense)
                    {
                        await ActivateProjectLicense(LicenseInformation.ProductKey);
                        _turboActivate.IsGenuine();
                    }

                    // With validity still non-negative and no expiration date obtained, the
                    // license is deactivated and the error recorded, returning before LicenseState
                    // is set.
                    if (LicenseInformation.Validity > -1 && string.IsNullOrEmpty(expirationDate))
                    {
                        await DeactivateLicenseWithLock(true, false);
                        LicenseInformation.Error = LicenseError.ACTIVATE_PROJECT_LICENSE_FAILED;
                        return;
                    }
                    else
                    {
                        LicenseInformation.PaidUpdatesState = PaidUpdatesState.PROJECT;
                    }
                }
                else
                {
                    LicenseInformation.PaidUpdatesState = PaidUpdatesState.INVALID;
                }
            }

            LicenseInformation.LicenseState = LicenseState.LICENSED;
            if (!string.IsNullOrEmpty(expirationDate))
            {
                // A malformed date is ignored, leaving expirationDateParsed false so the state
                // stays LICENSED.
                try
                {
                    LicenseInformation.ExpirationDate = DateTime.Parse(expirationDate);
                    expirationDateParsed = true;
                }
                catch (FormatException)
                {
                }

                if (expirationDateParsed)
                {
                    // TurboActivate decides expiry, and a date that has passed yields
                    // LICENSEEXPIRED.
                    if (_turboActivate.IsDateValid(expirationDate, TA_DateCheckFlags.TA_HAS_NOT_EXPIRED))
                    {
                        LicenseInformation.LicenseState = LicenseState.LICENSED;
                    }
                    else
                    {
                        LicenseInformation.LicenseState = LicenseState.LICENSEEXPIRED;
                    }
                }
            }

            if (LicenseInformation.LicenseState != LicenseState.UNLICENSED)
            {
                string updatesUntil = null;
                // An empty string clears UpdatesUntil, while an unparsable one keeps the previous
                // value.
                if (string.IsNullOrEmpty(updatesUntil))
                {
                    LicenseInformation.UpdatesUntil = null;
                }
                else
                {
                    try
                    {
                        LicenseInformation.UpdatesUntil = DateTime.Parse(updatesUntil);
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
        }

        #endregion Private\Internal Methods
    }
}
