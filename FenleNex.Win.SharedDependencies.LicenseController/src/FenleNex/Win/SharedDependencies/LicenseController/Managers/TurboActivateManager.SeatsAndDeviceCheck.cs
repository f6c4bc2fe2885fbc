/*
 * Reads the license seat count and checks whether this machine is allowed and activated under its
 * license key. EnableTurboActivateFunctions processes license dates, then reads the "Seats"
 * property on a worker thread into LicenseInformation. HLMCheckIfDeviceAllowed fetches the
 * activation list, processes it, then collects the device when it is not allowed, or activates it
 * when it is allowed but not yet activated. A successful activation is written locally, the
 * license state is refreshed and periodic checks are scheduled with the online or offline
 * interval. Errors are stored in LastException and reported, and may mark the license unlicensed
 * when online.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using FenleNex.Mvvm.Services;
using FenleNex.UpdateController;
using FenleNex.Utilities;
using FenleNex.Utilities.Types;
using FenleNex.Win.Dependencies.LicenseController;
using FenleNex.Win.Dependencies.TurboActivate;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Responses;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using FenleNex.Win.SharedDependencies.LicenseController.Update.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Value;
using FenleNex.Win.SharedDependencies.Traits.TurboActivate;
using FenleNex.Win.SharedDependencies.Utilities.Collection;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    public async Task EnableTurboActivateFunctions(bool processingStoredLicense = false)
    {
        // License dates are fully processed before the seat query starts.
        await ProcessLicenseDates(processingStoredLicense);
        bool seatsRetrieved = true;
        await Task.Run(() =>
        {
            // At most two attempts; the lambda returns on the first non-null value, and if both
            // are null MaximumCoreActivations keeps its previous value.
            for (int i = 0; i < 2; i++)
            {
                GetPropertyTurboActivate("Seats", out var returnObject);
                if (returnObject is not null)
                {
                    // A null ToString result parses the fallback string instead; a non-numeric
                    // value makes int.Parse throw.
                    LicenseInformation.MaximumCoreActivations = int.Parse(returnObject.ToString() ?? "-4");
                    seatsRetrieved = true;
                    return;
                }
            }
        });
    }

    public async Task HLMCheckIfDeviceAllowed(bool online = false)
    {
        try
        {
            // An unlicensed state skips every server call below.
            if (LicenseInformation.LicenseState == LicenseState.UNLICENSED)
                return;
            var activationsList = await HLMAPIHelper.GetActivations();
            // A null list ends the check with no state changed.
            if (activationsList is null)
                return;
            DeveloperReportLogger.Debug(HLMHelper.SerializeActivationsList(activationsList));
            ProcessActivationsList(activationsList);
            // The branches below read _deviceAllowed and _deviceActivated as they stand after
            // ProcessActivationsList has run.
            if (!_deviceAllowed)
            {
                var result = await APIRepository.Instance.CollectDevice(LicenseInformation.LicenseKey, HLMHelper.GetHLMDeviceObject());
                DeveloperReportLogger.Debug($"CollectDevice{Environment.NewLine}{result.Serialize()}");
                // When the collect call reports zero remaining devices, the activation list is
                // fetched again and this device's ID is searched for in it.
                if (result.RemainingDeviceByCollect == 0)
                {
                    activationsList = await HLMAPIHelper.GetActivations();
                    if (activationsList.Find(x => x.DeviceID == HLMHelper.GetHLMDeviceObject().DeviceId) is not null)
                        remainingDayByMaxDevice = 999;
                    DeveloperReportLogger.Debug("remainingDayByMaxDevice set to 999");
                }
                else
                {
                    remainingDayByMaxDevice = 2;
                    DeveloperReportLogger.Debug("remainingDayByMaxDevice set back to 2");
                }
            }
            // This test is separate from the block above, so it runs after the collect step as
            // well as without it.
            if (_deviceAllowed && !_deviceActivated)
            {
                HLMActivation activation = new();
                var result = await APIRepository.Instance.ActivateDevice(LicenseInformation.LicenseKey, HLMHelper.GetHLMDeviceObject());
                DeveloperReportLogger.Debug($"ActivateDevice{Environment.NewLine}{result.Serialize()}");
                // Only a found and active activation produces a local record; otherwise nothing is
                // written and no state or polling changes.
                if (result.ActivationFound && result.ActivationActive)
                {
                    activation.LicenseSerial = result.LicenseKey;
                    activation.DeviceID = HLMHelper.GetHLMDeviceObject().DeviceId;
                    activation.ActivationStatus = ActivationStates.Active;
                    activation.Expired = result.Expired;
                    activation.ReminderDate = result.ReminderDate;
                    activation.GraceDate = result.GraceDate;
                    activation.UpdateDate = result.UpdateDate;
                    // The platform comes from the local runtime, while the other fields come from
                    // the server result.
                    activation.PlatformID = GetRuntimePlatform();
                    activation.PlatformVersion = result.PlatformVersion;
                    activation.DeviceName = result.DeviceName;
                    DeveloperReportLogger.Debug(" Writing HKLM");
                    // The write result is discarded, so state refresh and scheduling follow
                    // whether or not the write succeeded.
                    _ = await HLMAPIHelper.WriteHLMActivation(activation);
                    DeveloperReportLogger.Debug(" Writing HKLM Completed");
                    // Both branches refresh the state; only the polling interval differs.
                    if (online)
                    {
                        SetLicenseState();
                        CheckActivationsPeriodically(_checkInterval);
                    }
                    else
                    {
                        SetLicenseState();
                        CheckActivationsPeriodically(_checkIntervalOffline);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            LastException = exception;
            // The license is reverted only when TrackEvent returns true and the check ran online;
            // ExceptionHandling runs in every case.
            if (FenleNexUpdateController.Instance.TrackEvent(LogEventType.Information, nameof(HLMCheckIfDeviceAllowed), exception.GetMessageAndHLMCException(), online, false, !IsValidationNetworkHostException(exception), true) && online)
            {
                LicenseInformation.LicenseState = LicenseState.UNLICENSED;
                SetLicenseState();
            }
            ExceptionHandling();
        }
    }

}
