/*
 * Sets up license handling built on TurboActivate, plus floating-license (HLM) lookups. The
 * constructor reads settings and creates the TurboActivate instance. It then starts, without
 * awaiting, either the full startup activation or just a background load of license information
 * from the stored product key. Last, it reads the system UUID used to match this machine among a
 * floating license's activated devices. GetHLMLicense fetches the floating license and its devices
 * and caches them for seven days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sentry;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;
using wyDay.TurboActivate;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Security.Principal;
using System.Security.Cryptography;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

#region TurboActivate

internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    public TurboActivateManager(
        LicenseActivationMode activationMode,
        string limeLmGUID,
        string turboActivateGUID,
        Func<VersionInformation, DateTime?, string[], Task<VersionInformation>>? getVersionInformation,
        int licenseFileValidationIntervalDays,
        int trialLength,
        bool debugMode,
        string assemblyDirectory,
        ISettingsProvider settingsProvider,
		bool shouldExtend)
          : base(limeLmGUID, getVersionInformation, trialLength, debugMode, settingsProvider, shouldExtend)
    {
        this._server = assemblyDirectory;
        this._settingsProvider = settingsProvider;

        var settings = this.SettingsProvider.GetAppSettings();

        // Read from the app settings; a value above zero enables the genuine check in ActivateApp.
        this._daysBetweenChecks = settings.LicenseFileValidationIntervalDays();

        _turboActivate = new TurboActivate(limeLmGUID, null);

        // Both branches are fire-and-forget, so the constructor returns before activation or
        // license loading finishes.
        if (activationMode == LicenseActivationMode.StartupActivation)
        {
            _ = ActivateApp(trialLength, assemblyDirectory);
        }
        else
        {
			_ = Task.Run(async () => await SetLicenseInformationAsync(SettingsProvider.GetUserSettings().ProductKey(), trialLength));
        }

        try
        {
            // If this fails, the error is reported to Sentry and the UUID is left empty, so
            // construction still completes.
            _uuid = HLMHelper.GetSystemUUID();
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);

            this._uuid = string.Empty;
        }
    }

    /// <summary>
    /// True for an Author client whose email matches the license email (case-insensitive), or for
    /// any admin.
    /// </summary>
    public bool CanEdit(string email)
            => (this.ActivatingClientType == ClientType.Author.ToString() && email.Equals(this.LicenseInformation.Email, StringComparison.InvariantCultureIgnoreCase)) || this.IsAdmin();

    private async Task ExtendTrialLicense()
    {
        // Set before the trial request so the activation call carries a 30-day extension.
        this.LicenseInformation.DaysToExtend = 30;

        _ = await Task.Run(async () => await ActivateTrialAsync(this.CurrentApiLicensesUrl(this.ActivatingClientType), this.SettingsProvider.GetUserSettings().Email()));
    }

    public bool FloatingLicensesEnabled()
    {
        // A null license or device list at any step yields false.
        var result = this._hLMLicense?.ActivatedDevices?.Any(x => x.Id == this._uuid);

        return result ?? false;
    }

    /// <summary>
    /// Null-lifted arithmetic: with no cached license the difference is null and -1 is returned.
    /// For example, Quantity 10 with 3 activated devices gives 7.
    /// </summary>
    public int RemainingFloatingLicenses()
        => this._hLMLicense?.Quantity - this.ActivatedDevices().Count() ?? -1;

    public async Task<bool> ActivateApp(int trialLength, string? assemblyDirectory)
    {
        try
        {
            // apply settings (that can be applied before activation)
            _ = await SetLicenseInformationAsync(SettingsProvider.GetUserSettings().ProductKey(), trialLength);

            // The genuine check runs only when periodic checks are configured and the current
            // status is NotGenuine.
            if (this._daysBetweenChecks > 0 && _turboActivate.GenuineStatus == GenuineStatus.NotGenuine)
            {
                _turboActivate.IsGenuine(TrialFlags);
            }

            _ = await GetHLMLicense();
        }
        catch (TurboActivateException ex)
        {
            HandleTurboActivateException(ex);

            _logger.Fatal(ex);
        }

        // Returns true even after a TurboActivate failure; the failure is reported and logged
        // instead.
        return true;
    }

	private async Task ActivateOnline()
	{
		// When floating licensing is forced, online key activation is skipped and an error is
		// reported instead.
		if (SettingsProvider.GetAppSettings().ForceHLM())
		{
			this.HandleTurboActivateException(new TurboActivateException("A valid license key is required to run as a floating license.", 0, false));

			return;
		}

		using (var source = new CancellationTokenSource())
		{
			try
			{
				_ = await _turboActivate.ActivateAsync(SettingsProvider.GetUserSettings().ProductKey(), string.Empty, source);
			}
			catch (TurboActivateCancelledException)
			{
				this.LicenseInformation.Error = LicenseError.OFFLINE;
				this.LicenseInformation.ErrorDescription = Localized.LicenseErrorOffline;
				this.ExtendLicenseCheck();
			}
			catch (InternetTLSException exception)
			{
				this.LicenseInformation.Error = LicenseError.TLS_ERROR;
				this.LicenseInformation.ErrorDescription = Localized.LicenseErrorTLS;
			}
			catch (Exception ex)
			{
				// For other exception types the cast yields null, and that null is what gets
				// passed to the handler.
				this.HandleTurboActivateException(ex as TurboActivateException);
			}
		}
	}

    #region Floating license

    #region license queries

    private async Task<bool> GetHLMLicense()
    {
        // Without internet access, the previously held license is kept and the call still reports
        // success.
        if (!SecurityHelper.TryCheckInternetConnection())
        {
            return true;
        }

        // Cache the license
        this._hLMLicense = await HLMAPIHelper.GetHLMLicense(this.Server.Email, this.Server.Apikey, SettingsProvider.GetUserSettings().ProductKey(), 0);

        if (this._hLMLicense != null)
        {
            // Cache the devices
            _ = await GetAllHLMDevices();

            // The cache is updated only when the server returned a license, keyed by the current
            // HLM GUID.
            HLMAPIHelper.cache.Set(CurrentHlmLimeLmGUID, this._hLMLicense, TimeSpan.FromDays(7));
        }

        return true;
    }

    /// <summary>
    /// Stores the fetched devices on the cached license and returns them; returns null when no
    /// license is cached.
    /// </summary>
    private async Task<List<HLMDevice>?> GetAllHLMDevices()
        => this._hLMLicense != null
        ? this._hLMLicense.ActivatedDevices = await HLMAPIHelper.GetHLMLicenseDevices(this._hLMLicense.HLMDevicesLink, this.Server.Email, this.Server.ApiLicensemanagerKey)
        : null;

    #endregion license queries
    #endregion floating license
}
#endregion TurboActivate
