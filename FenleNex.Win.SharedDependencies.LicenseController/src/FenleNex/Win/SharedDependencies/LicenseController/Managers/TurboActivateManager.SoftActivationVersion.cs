/*
 * Checks, activates and soft-activates a product license through the TurboActivate library, and
 * routes each outcome to a licensed or unlicensed handler. The public entry points ask the library
 * for the license or activation status. A genuine or offline-valid result goes through
 * ProcessActiveLicense, which first runs ProcessSoftActivation and then matches the license
 * feature id and product id against the mappings from CryptographyConfigurationFileService.
 * Failures and library exceptions go to ProcessUnlicensed, using the current
 * LicenseInformation.LicenseState unless a more specific state is known.
 */
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.Licenses;
using FenleNex.Win.SharedDependencies.LicenseController.License.Configuration;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController.Events;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using log4net;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using wyDay.TurboActivate;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    internal class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
    {
        /// <summary>
        /// Queries the library on a worker thread and picks a path: a genuine result (including
        /// changed features) goes to ProcessActiveLicense, anything else goes to ProcessUnlicensed.
        /// The lock flag passed on is the inverse of isCheckLicenseWithLockWithGracePeriod.
        /// </summary>
        public async Task CheckLicenseAsync(bool acquireLock = false, bool isCheckLicenseWithLockWithGracePeriod = false)
        {
            TurboActivateException activationException = null;

            try
            {
                var isGenuineResult = await Task.Run(() => TurboActivate.IsGenuine());
                // Network availability is read up front because only the grace-period branch below
                // depends on it.
                var isNetworkAvailable = await Task.Run(() => NetworkInterface.GetIsNetworkAvailable());

                if (isGenuineResult == IsGenuineResult.Genuine || isGenuineResult == IsGenuineResult.GenuineFeaturesChanged)
                {
                    await ProcessActiveLicense(!isCheckLicenseWithLockWithGracePeriod);
                }
                else
                {
                    //if it's genuine advantage, we cannot access the internet or got an internet error, then validate the license key.
                    var cannotReachServersError = (isGenuineResult == IsGenuineResult.GenuineAdvantageInternetCheckFail ||
                                                   ((isGenuineResult == IsGenuineResult.NotGenuineGracePeriod ||
                                                     isGenuineResult == IsGenuineResult.NotGenuineGracePeriodPassed) &&
                                                    !isNetworkAvailable || isGenuineResult == IsGenuineResult.InternetError));
                    ProcessUnlicensed(LicenseInformation.LicenseState, true, isCheckLicenseWithLockWithGracePeriod, cannotReachServersError);
                }
            }
            catch (InternetTimeoutException ioe)
            {
                Logger.Error(ioe);

                var isGenuineOffline = await Task.Run(TurboActivate.LicenseKeyIsGenuineOffline);
                Logger.Debug("licenseKeyIsGenuineOffline");

                if (isGenuineOffline)
                {
                    await ProcessActiveLicense(!isCheckLicenseWithLockWithGracePeriod);
                    Logger.Debug("end of ProcessActiveLicense");
                }
                else
                {
                    ProcessUnlicensed(LicenseInformation.LicenseState, true, isCheckLicenseWithLockWithGracePeriod, true);
                }

                Logger.Debug(TurboActivateManager.IsActivated);
            }
            catch (TurboActivateException ex)
            {
                activationException = ex;
            }

            // The library exception is stored in the catch and handled here. It is reported with
            // false as the second argument, where the non-exception paths pass true.
            if (activationException != null)
            {
                Logger.Error(activationException);

                ProcessUnlicensed(LicenseInformation.LicenseState, false, isCheckLicenseWithLockWithGracePeriod);
            }
        }

        /// <summary>
        /// Activates with the upper-cased LicenseKey when setLicense is true, or with null
        /// otherwise. Only a failed result is handled here. NoInternetConnection maps to
        /// UnlicensedNoInternetAccess, and any other failure maps to Unlicensed.
        /// </summary>
        public async Task ActivateLicenseAsync(bool setLicense = false, bool saveActivation = false, bool acquireLock = false)
        {
            var activationSucceeded = false;
            TurboActivateException activationException = null;

            try
            {
                var activateResult = TurboActivate.Activate(setLicense ? LicenseKey.ToUpper() : null);
                activationSucceeded = TurboActivate.IsActivationGenuine(activateResult);

                if (!activationSucceeded)
                {
                    ProcessUnlicensed(activateResult == ActivateResult.NoInternetConnection ? LicenseState.UnlicensedNoInternetAccess : LicenseState.Unlicensed, true, false);
                }
            }
            catch (TurboActivateException ex)
            {
                activationException = ex;

                Logger.Error(ex);

                ProcessUnlicensed(LicenseInformation.LicenseState, false, false);
            }
        }

        /// <summary>
        /// Treats NoInternetConnection the same as a genuine activation, so a soft activation made
        /// offline still goes through ProcessActiveLicense with the lock flag set.
        /// </summary>
        public async Task SoftActivateLicenseAsync()
        {
            try
            {
                var activateResult = TurboActivate.SoftActivate();
                var activationSucceeded = TurboActivate.IsActivationGenuine(activateResult);

                if (activationSucceeded || activateResult == ActivateResult.NoInternetConnection)
                {
                    await ProcessActiveLicense(true);
                }
                else
                {
                    ProcessUnlicensed(LicenseInformation.LicenseState, true, true);
                }
            }
            catch (TurboActivateException ex)
            {
                Logger.Error(ex);

                ProcessUnlicensed(LicenseInformation.LicenseState, false, true);
            }
        }

        /// <summary>
        /// Soft activation runs first, so the LicenseInformation state and ids are read only after
        /// it may have changed them. The license is accepted only when both mappings contain the
        /// matching keys and LicenseHelper reports that the product type matches the license type.
        /// </summary>
        protected async Task ProcessActiveLicense(bool acquireLock)
        {
            await ProcessSoftActivation(acquireLock);

            var configurationFileService = new CryptographyConfigurationFileService();
            var licenseMapping = await configurationFileService.GetLicenseMapping();
            var productMapping = await configurationFileService.GetProductMapping();

            if (licenseMapping != null && licenseMapping.ContainsKey(LicenseInformation.FeatureId) && productMapping != null && productMapping.ContainsKey(LicenseInformation.ProductId))
            {
                var licenseType = licenseMapping[LicenseInformation.FeatureId].LicenseVersion;
                var productType = productMapping[LicenseInformation.ProductId].ProductType;

                if (LicenseHelper.ProductTypeMatchesLicenseType(productType, licenseType))
                {
                    ProcessLicensed(licenseType);
                }
                else
                {
                    // Passes the caller's acquireLock flag, unlike most other calls in this
                    // document, which pass a fixed true or false.
                    ProcessUnlicensed(LicenseInformation.LicenseState, acquireLock, false);
                }
            }
            else
            {
                Logger.Error(licenseMapping == null ? "license mapping null" : "license mapping does not contain the license feature id");
                Logger.Error(productMapping == null ? "product mapping null" : "product mapping does not contain the product id");

                // Configuration files are downloaded only when a mapping is null. A mapping that
                // exists but lacks the id is only logged.
                if (licenseMapping == null || productMapping == null)
                {
                    await new LicenseConfigurationService().DownloadConfigurationFiles();
                }
            }
        }

        /// <summary>
        /// The condition reads as Control override, or (the GetLicenseCheckInformation event
        /// returns true and the state is expired or has an invalid computer id), or the state is
        /// UnlicensedNoInternetAccess. A null event result counts as false. When none of these
        /// hold, nothing is done.
        /// </summary>
        protected async Task ProcessSoftActivation(bool acquireLock)
        {
            var overrideTimeValue = await Task.Run(() => TurboActivate.GetTrialOverrideFlag());

            if (overrideTimeValue == OverrideTimeValue.Control ||
                ((_delegateManager.TriggerEvent<LicenseCheckInformationEventArgs, bool?>(Events<LicenseCheckInformationEventArgs>.EventType.GetLicenseCheckInformation, this, new LicenseCheckInformationEventArgs(TurboActivate.VersionGUID, acquireLock)) ?? false) && (LicenseInformation.LicenseState == LicenseState.UnlicensedLicenseExpired || LicenseInformation.LicenseState == LicenseState.UnlicensedInvalidComputerId) || (LicenseInformation.LicenseState == LicenseState.UnlicensedNoInternetAccess)))
            {
                try
                {
                    var isActivated = await Task.Run(() => TurboActivate.IsActivated());

                    // Short-circuit order: the soft activation attempt runs only if the product is
                    // not already activated, and the trial activation runs only if both earlier
                    // checks fail.
                    if (isActivated || await Task.Run(TurboActivate.SoftActivate) ||
                        await Task.Run(() => LicensingUtil.SoftlyActivateWithTrial()))
                    {
                        ProcessSuccessfulSoftActivation(LicenseInformation.LicenseState, acquireLock);
                    }
                    else
                    {
                        ProcessUnlicensed(LicenseInformation.LicenseState, acquireLock, false);
                    }
                }
                catch (TurboActivateException ex)
                {
                    Logger.Error(ex);

                    ProcessUnlicensed(LicenseInformation.LicenseState, false, false);
                }
            }
        }
    }
}
