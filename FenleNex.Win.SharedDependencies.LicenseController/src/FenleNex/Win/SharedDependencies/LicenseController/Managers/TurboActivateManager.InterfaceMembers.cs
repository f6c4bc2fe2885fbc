/*
 * Exposes the manager's licensing operations and its HLM device-management operations as async
 * methods, plus helpers for deactivation, final initialization and first activation by product
 * key. Most members first await HandleMultipleClients, then delegate to the _turboActivate
 * instance or to a helper such as RefreshInformation, ReInit or HandlePerformDeactivation. Each
 * HLM member calls HLMAPIHelper only after IssueHLMAccessToken returns true.
 * HandleHLMActivatedDevice, HandleHLMAllowedDevice and RemoveAllHLMActivations skip
 * HandleMultipleClients. The _deviceActivated flag set in InitFinally gates HandleHLMActivations
 * and UpdateActivations.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using FenleNex.Win.SharedDependencies.LicenseController.Localization;

using log4net;
using Newtonsoft.Json;
using wyDay.TurboActivate;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Misc;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License.Structs;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.Hash;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

/// <summary>
/// Encapsulates TurboActivate. All ...
/// </summary>
partial class TurboActivateManager : TurboManagerBase, ITurboActivate, IHLM
{
    #region Interface ITurboAtivate

    /// <inheritdoc/>
    public async Task RenewActivation()
    {
        await HandleMultipleClients();

        var result = GetRenewActivation();

        // The flag is true only for E_USER_EXTENDED; any other result, success included, clears
        // it. It is set before the result is handed to HandleLicenseRetrievalResults.
        _trialExtended = result is TAError.E_USER_EXTENDED;
        HandleLicenseRetrievalResults(result);
    }

    /// <inheritdoc/>
    public async Task<bool> HasActivation(string[] validationKeys)
    {
        await HandleMultipleClients();
        return _turboActivate.HasActivation(validationKeys);
    }

    /// <inheritdoc/>
    public async Task<bool> IsGenuineEx()
    {
        await HandleMultipleClients();
        return _turboActivate.IsGenuineEx();
    }

    /// <inheritdoc/>
    public async Task UpdateManagerState()
    {
        await HandleMultipleClients();
        RefreshInformation();
    }

    /// <inheritdoc/>
    public async Task<bool> HasTrialExtension()
    {
        await HandleMultipleClients();
        return _turboActivate.HasTrialExtension();
    }

    /// <inheritdoc/>
    public async Task<bool> DeactivateDevice()
    {
        await HandleMultipleClients();
        return PerformDeactivation();
    }

    /// <inheritdoc/>
    public async Task<bool> ResetActivationRuntime()
    {
        await HandleMultipleClients();
        // Returns whatever ReInit reports for re-creating the activation runtime.
        return ReInit();
    }

    #endregion

    #region Interface IHLM

    /// <inheritdoc/>
    public virtual async Task<bool> HandleHLMActivatedDevice(string device)
    {
        var token = await IssueHLMAccessToken();

        // Without an access token the device is left untouched and false is returned, so false can
        // mean either no token or a failed removal.
        if (!token) return false;

        return await HLMAPIHelper.RemoveActivatedDevice(device);
    }

    /// <inheritdoc/>
    public virtual async Task<bool> HandleHLMAllowedDevice(string device)
    {
        var token = await IssueHLMAccessToken();

        // Same token gate as for activated devices; only the removal call differs.
        if (!token) return false;

        return await HLMAPIHelper.RemoveAllowedDevice(device);
    }

    /// <inheritdoc/>
    public virtual async Task<List<HLMActivation>> HandleHLMActivations()
    {
        await HandleMultipleClients();

        try
        {
            var token = await IssueHLMAccessToken();

            // An empty list comes back when no token was issued or when InitFinally did not mark
            // the device as activated. Activations are otherwise looked up by the current product
            // key.
            if (!token || !_deviceActivated) return [];

            return await HLMAPIHelper.GetAllActivations(_turboActivate.GetProductKey());
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into an empty list, so callers see the same
            // result as "no activations".
            _logger.Error(ex.Message, ex);

            return [];
        }
    }

    /// <inheritdoc/>
    public virtual async Task UpdateActivations()
    {
        await HandleMultipleClients();

        try
        {
            // Proceeds only if the soft state is SOFTACTIVATED, PROVISIONAL or WAITINGFORKEY, or
            // NOTALLOWED together with a DEACTIVATED or REVOKED license, and the device is
            // activated. Since && binds tighter than ||, the NOTALLOWED test pairs only with the
            // license-state test. For example, NOTALLOWED with an ACTIVATED license returns early.
            if (!(LicenseInformation.SoftActivationState is SoftActivationState.SOFTACTIVATED or SoftActivationState.PROVISIONAL or SoftActivationState.WAITINGFORKEY
                || LicenseInformation.SoftActivationState is SoftActivationState.NOTALLOWED && LicenseInformation.LicenseState is (LicenseState.DEACTIVATED or LicenseState.REVOKED))
                || !_deviceActivated) return;

            var token = await IssueHLMAccessToken();

            if (!token) return;

            // Removes this device's own activation by _deviceId. The cached HLMActivations list is
            // cleared only when the removal succeeds.
            var result = await HLMAPIHelper.RemoveActivatedDevice(_deviceId);

            if(result)
                LicenseInformation.HLMActivations = [];
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the task completes normally.
            _logger.Error(ex.Message, ex);
        }
    }

    /// <inheritdoc/>
    public async Task<bool> RemoveAllHLMActivations(bool softDeactivation = false)
    {
        var token = await IssueHLMAccessToken();

        if (!token) return false;

        // softDeactivation is passed through unchanged to the removal request.
        return await HLMAPIHelper.RemoveAllActivations(softDeactivation);
    }

    #endregion

    #region Methods

    /// <summary>
    /// This is a placehoder method for the base class.
    /// It handles a device deactivation.
    /// </summary>
    /// <returns></returns>
    /// <remarks>This method should only called by <see cref="DeactivateDevice()"/>.</remarks>
    bool PerformDeactivation()
    {
        _logger.Debug(_L.Beginning);

        // Logs entry, then returns the result of HandlePerformDeactivation.
        return HandlePerformDeactivation();
    }

    /// <summary>
    /// <para>Placeholder method, which initializes the manager finally.</para>
    /// <para>This method is always called last, when <see cref="_turboActivate"/> is a valid reference.</para>.
    /// </summary>
    /// <param name="threeActivations"></param>
    void InitFinally(bool threeActivations)
    {
        _logger.Debug($"{_L.Beginning} | {nameof(threeActivations)}: {threeActivations}");

        // Information is refreshed before the activation check, so it is updated even when the
        // license is not activated.
        RefreshInformation();

        // no product key? early out!
        if (!_turboActivate.IsActivated()) return;

        // everything else applies for activated licnses
        _deviceActivated = _turboActivate.UseFile(threeActivations ? USEFILE_THREEACTIVATION : USEFILE_ONEACTIVATION);
    }

    #endregion

    #region Methods static

    /// <summary>
    /// Initially activatges target license with product key.
    /// Requests an activation using a 25 character <paramref name="productKey"/>.
    /// </summary>
    /// <param name="productKey"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="Exception"></exception>
    async Task<bool> PerformInitialActivation(string productKey)
    {
        _logger.Debug(_L.Beginning);

        ArgumentException.ThrowIfNullOrEmpty(productKey, nameof(productKey));

        // Null or empty keys are rejected on the line above. Any other length is then rejected,
        // e.g. a 24-character key throws with "(24)" in the message.
        if (productKey.Length != 25) throw new ArgumentException($"Key is not 25 characters ({productKey.Length}). Please provide a valid product key.", nameof(productKey));

        return await HandlePerformInitialActivation(productKey);
    }

    #endregion
}
