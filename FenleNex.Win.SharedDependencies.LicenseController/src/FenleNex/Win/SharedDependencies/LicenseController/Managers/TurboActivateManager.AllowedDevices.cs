/*
 * Fetches the devices allowed under HLM, either as raw id strings or wrapped as HLMDevice objects.
 * Both fetch methods first call IssueHLMAccessToken, which needs a product key and remote HLM
 * floating enabled, reuses a token already issued, and otherwise requests one with the machine
 * name and key.
 */
using System.Runtime.Versioning;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;


namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

/// <summary>
/// A helper for managing ITurboActivate
/// </summary>
internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, IHLM
{
    /// <summary>
    /// Gets the allowed devices with HLM.
    /// </summary>
    /// <returns>Task&lt;List&lt;System.String&gt;&gt;.</returns>
    [SupportedOSPlatform("Windows10.0.18362.0")]
    public async Task<List<string>> GetAllowedDevices()
    {
        // A missing or refused token gives null rather than an empty list, so callers must check
        // for null.
        if (!await IssueHLMAccessToken())
        {
            return null;
        }

        return await HLMAPIHelper.GetAllowedDevices();
    }




    /// <summary>
    /// Gets the Allowed Devices
    /// </summary>
    /// <returns>Task&lt;List&lt;HLMDevice&gt;&gt;.</returns>
    public async Task<List<HLMDevice>> GetAllowedDevicesV2()
    {
        if (!await IssueHLMAccessToken())
        {
            return null;
        }

        // A null list from the helper passes through as null; otherwise each id becomes an
        // HLMDevice with only Id set.
        return (await HLMAPIHelper.GetAllowedDevices())?.Select(id => new HLMDevice { Id = id }).ToList();
    }




    #region HLM Methods
    [SupportedOSPlatform("Windows10.0.18362.0")]
    public async Task<bool> IssueHLMAccessToken()
    {
        if (ProductKey == null || !_remoteHLMFloatingEnabled)
        {
            return false;
        }

        // Once the helper reports a token, no new request is made.
        if (HLMAPIHelper.AccessTokenIssued)
        {
            return true;
        }

        return await HLMAPIHelper.IssueAccessToken(_machineName, ProductKey);
    }
    #endregion
}
