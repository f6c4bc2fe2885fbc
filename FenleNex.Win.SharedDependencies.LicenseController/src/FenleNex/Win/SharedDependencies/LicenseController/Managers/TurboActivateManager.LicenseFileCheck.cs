/*
 * Works out the app's license state by running a genuine check. If that check reports an internet
 * error while the machine appears to be online, it retries with a grace-period check instead. It
 * then records the days left and whether the device counts as activated and allowed. A helper
 * registers the device through AddHLMActivatedDevice and AddHLMAllowedDevice for whichever of
 * those flags is unset, so CheckLicenseFile must run first for the flags to reflect the current
 * state.
 */
using System;
using System.Threading.Tasks;
using wyDay.TurboActivate;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using FenleNex.Win.SharedDependencies.Utilities.Extensions;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

using FenleNex.Win.SharedDependencies.LicenseController.Data;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{

    #region ITurboActivate

    public override async Task CheckLicenseFile(bool isCheckLicenseWithLockWithGracePeriod)
    {
        // TurboActivate Chmod: https://wyday.com/limelm/help/user-write-error/
        if (OperatingSystem.IsLinux())
            _turboActivate.ChmodPath($"{License.Constants.LICENSE_FOLDER}/TurboActivate.dat");

        // keep a reference, because it will change to false in SetCustomLicenseTag
        var appIsTrial = IsTrial;

        try
        {
            var isGenuineResult = await _turboActivate.IsGenuine();

            // Connectivity is sampled after the genuine check and is used only to choose the grace
            // path.
            var isInternetConnected = NetCore.HasConnection();

            // IMPORTANT: SetCustomLicenseTag() should only be called when the IsGenuineEx() is called with "GenuineFeatureChanged"
            if (isGenuineResult.In(IsGenuineResult.Genuine, IsGenuineResult.GenuineFeaturesChanged))
                SetCustomLicenseTags();

            // All three conditions must hold; for example, InternetError with the grace flag set
            // but no connection falls through to MapToLicenseState.
            if (isGenuineResult is IsGenuineResult.InternetError && isCheckLicenseWithLockWithGracePeriod && isInternetConnected)
            {
                try
                {
                    LicenseInformation.LicenseState = await _turboActivate.IsGenuineWithGracePeriod(259200, true) ?
                        LicenseState.GenuineGrace : LicenseState.NotGenuineGrace;
                }
                catch (TurboActivateException)
                {
                    // A library failure during the grace check is recorded as not genuine within
                    // grace instead of propagating.
                    LicenseInformation.LicenseState = LicenseState.NotGenuineGrace;
                }
            }
            else
            {
                LicenseInformation.LicenseState = isGenuineResult.MapToLicenseState(appIsTrial);
            }
        }
        catch (InternetTimeoutException)
        {
            // Timeouts and TLS failures map to the same grace failure state; any other exception
            // propagates after the finally block runs.
            LicenseInformation.LicenseState = LicenseState.NotGenuineGrace;
        }
        catch (InternetTLSException)
        {
            LicenseInformation.LicenseState = LicenseState.NotGenuineGrace;
        }
        finally
        {
            LicenseInformation.DaysLeftInGraceOrTrial = LicenseHelper.GetDaysLeft();
        }
        // Both flags get the same value, and the trial status captured earlier keeps a trial app
        // counted even when its state is NotGenuine or NotGenuineGrace.
        _deviceAllowed = _deviceActivated = (LicenseInformation.LicenseState.In(
            LicenseState.Trial, LicenseState.TrialWithGenuineValidation, LicenseState.TrialWithInvalidGenuineState,
            LicenseState.GenuineGrace, LicenseState.Genuine, LicenseState.GenuineAdvantage,
            LicenseState.WaitingForGenuineActivation, LicenseState.GenuineWithExtraActivationRequired)
                                            || (LicenseInformation.LicenseState is LicenseState.NotGenuine or LicenseState.NotGenuineGrace && appIsTrial));
    }

    #endregion

    #region IHLM

    private async Task<bool> AddToVMEnvHLMActivating()
    {
        var result = false;

        // Activation is registered before allowance, and a failed registration returns without
        // attempting the next one.
        if (!_deviceActivated)
        {
            if (!await AddHLMActivatedDevice(_uuid, _machineName))
                return result;
        }

        if (!_deviceAllowed)
        {
            if (!await AddHLMAllowedDevice(_uuid))
                return result;
        }

        return result;
    }

    #endregion
}
