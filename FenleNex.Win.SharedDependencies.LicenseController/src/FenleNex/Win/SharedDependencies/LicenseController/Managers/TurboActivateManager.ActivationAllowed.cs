using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

/// <summary>
/// Client licensing wrapper around Turbo Activate
/// </summary>
internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    /// <summary>
    /// Useful to see if the object has activation rights.
    /// </summary>
    public async Task<bool> IsActivationAllowed(bool fetch)
    {
        // No license lookup is attempted without a token; on token failure the previously kept
        // license is left untouched.
        if (!await IssueHLMAccessToken())
            return false;

        // Cleared first, so a failed or empty lookup leaves no stale license behind.
        _hLMLicense = null;
        var hlmLicense = await HLMAPIHelper.GetLicense(fetch);
        _hLMLicense = hlmLicense;
        return _hLMLicense != null;
    }
}
