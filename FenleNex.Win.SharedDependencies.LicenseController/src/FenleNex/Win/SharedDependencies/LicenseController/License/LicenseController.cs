/*
 * Provides one process-wide license object that creates a concrete license manager for the chosen
 * activation mode and forwards its calls to that manager. Initialize must run first: it builds the
 * manager, gives it the settings provider and options, and subscribes to its change events. When
 * the manager also implements IHLM, Initialize subscribes to its deactivation events as well. Most
 * members then check whether the stored manager implements ITurboActivate or ITurboFloat, and
 * either delegate to it or return a neutral value such as false, null, an empty string or
 * NOTALLOWED. Events from the manager are raised again from this class's own events with the same
 * sender and arguments.
 */
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Managers;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using FenleNex.Win.SharedDependencies.UpdateController;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

/// <summary> 
/// Handling license-process 
/// Иницилазиация лицензии
/// </summary>
public class LicenseController : ITurboBase, ITurboActivate, IHLM, ITurboFloat
{
    /// <summary>
    /// ITurboBase
    /// </summary>
    private ITurboBase _turboManager;

    /// <summary>
    /// IAbstractLogger
    /// </summary>
    private readonly IAbstractLogger _logger;

    /// <summary>
    /// Assigned only while it is still null, so the first non-null provider given to Initialize is
    /// kept for the life of the instance.
    /// </summary>
    private ISettingsProvider _settingsProvider;

    /// <summary>
    /// LicenseController
    /// </summary>
    private static LicenseController _licenseController;

    #region Events

    /// <summary>
    /// LicenseChangedEvent
    /// </summary>
    public event EventHandler LicenseChangedEvent;

    /// <summary>
    /// LicenseInformationChanged
    /// </summary>
    public event PropertyChangedEventHandler LicenseInformationChanged;

    /// <summary>
    /// DeactivatedEvent
    /// </summary>
    public event EventHandler<DeactivationEventArgs> DeactivatedEvent;

    /// <summary>
    /// DeactivatedAlertEvent
    /// </summary>
    public event EventHandler<DeactivationEventArgs> DeactivatedAlertEvent;

    #endregion

    /// <summary>
    /// Instance
    /// </summary>
    public static LicenseController Instance
    {
        // The instance is created on the first read and then reused. Because _turboManager is set
        // only in Initialize, a fresh instance has no manager until Initialize is called.
        get
        {
            if (_licenseController == null)
                _licenseController = new LicenseController();

            return _licenseController;
        }
    }

    #region Непосредственное управление лицензией

    /// <summary>
    /// Initialize
    /// </summary>
    public void Initialize(
        LicenseActivationMode mode,
        string productData,
        string versionGuid,
        Func<VersionInformation, DateTime?, string[], Task<VersionInformation>> versionProvider,
        bool useTrial,
        int daysBetweenChecks,
        int graceDaysOnInetErr,
        ISettingsProvider settingsProvider,
        string homeUrl,
        string apiHomeUrl,
        bool debugMode)
    {
        // Remote and remote-floating share one manager type; only local-floating gets the
        // float manager. Any other enum value throws, so a new mode must be added here before it
        // can be used.
        ITurboBase manager;
        switch (mode)
        {
            case LicenseActivationMode.REMOTE:
            case LicenseActivationMode.REMOTE_FLOATING:
                manager = new TurboActivateManager(_logger);
                break;
            case LicenseActivationMode.LOCAL_FLOATING:
                manager = new TurboFloatManager(_logger);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // Each call replaces the manager, so every member below works against the manager from the
        // most recent Initialize.
        _turboManager = manager;

        // A later Initialize with a different provider does not override the stored one. For
        // example, Initialize(…, providerA, …) followed by Initialize(…, providerB, …) still hands
        // providerA to the second manager.
        if (_settingsProvider == null)
            _settingsProvider = settingsProvider;

        // The stored field is passed here, not the settingsProvider argument, so the rule above
        // also holds for what the manager receives.
        _turboManager.Initialize(mode, productData, versionGuid, versionProvider, useTrial,
            daysBetweenChecks, graceDaysOnInetErr, _settingsProvider, homeUrl, apiHomeUrl, debugMode);
        // Subscriptions are added after the manager's own Initialize returns. Any change the
        // manager raises during its Initialize is therefore not forwarded.
        _turboManager.LicenseInformationChanged += OnLicenseInformationChanged;
        _turboManager.LicenseChangedEvent += OnLicenseChanged;

        // Deactivation events come only from a manager that also implements IHLM. With any other
        // manager, DeactivatedEvent and DeactivatedAlertEvent on this class are never raised.
        var hlm = _turboManager as IHLM;
        if (hlm is null)
            return;

        hlm.DeactivatedEvent += OnDeactivated;
        hlm.DeactivatedAlertEvent += OnAlertDeactivated;
    }

    /// <summary>
    /// ActivateTrial
    /// </summary>
    /// <returns></returns>
    public async Task<bool> ActivateTrial(
        string email, bool useIsEligibleForTrialCheck = true,
        bool invokeLicenseChangedEvent = true)
    {
        // If the manager does not implement ITurboActivate, or Initialize has not run and
        // _turboManager is null, the as-cast yields null. The call then returns false without
        // doing any work.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        // The manager's result is passed through unchanged, and the event flag decides whether the
        // manager raises its change event.
        return await manageType.ActivateTrial(email, useIsEligibleForTrialCheck, invokeLicenseChangedEvent);
    }

    /// <summary>
    /// ActivateLicense
    /// </summary>
    /// <param name="productKey"></param>
    /// <param name="invokeLicenseChangedEvent"></param>
    /// <returns></returns>
    public async Task<bool> ActivateLicense(
        string productKey = null, bool invokeLicenseChangedEvent = true)
    {
        // An omitted productKey is passed as null. How null is handled is left to the manager.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.ActivateLicense(productKey, invokeLicenseChangedEvent);
    }

    /// <summary>
    /// DeactivateLicense
    /// </summary>
    /// <param name="eraseProductKey"></param>
    /// <param name="invokeLicenseChangedEvent"></param>
    /// <returns></returns>
    public async Task<bool> DeactivateLicense(
        bool eraseProductKey = true, bool invokeLicenseChangedEvent = true)
    {
        // By default the product key is erased and the change event is raised.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.DeactivateLicense(eraseProductKey, invokeLicenseChangedEvent);
    }

    /// <summary>
    /// CheckLicense
    /// </summary>
    public async Task CheckLicense()
    {
        // The manager is dereferenced without a check, so calling this before Initialize throws a
        // NullReferenceException.
        await _turboManager.CheckLicense();
    }

    /// <summary>
    /// Finalize
    /// </summary>
    public async Task Finalize()
    {
        // Like CheckLicense, this requires a manager from Initialize and forwards directly to it.
        await _turboManager.Finalize();
    }

    /// <summary>
    /// CheckLicensePeriodically
    /// </summary>
    /// <param name="timeSpan"></param>
    public void CheckLicensePeriodically(TimeSpan? timeSpan = null)
    {
        // A null timeSpan is passed through as is, so the manager chooses the interval.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return;

        manageType.CheckLicensePeriodically(timeSpan);
    }

    /// <summary>
    /// IgnorePendingSoftActivation
    /// </summary>
    public void IgnorePendingSoftActivation()
    {
        // Does nothing when the manager lacks ITurboActivate.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return;

        manageType.IgnorePendingSoftActivation();
    }

    /// <summary>
    /// ClearLicense
    /// </summary>
    public void ClearLicense()
    {
        // Does nothing when the manager lacks ITurboActivate.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return;

        manageType.ClearLicense();
    }

    /// <summary>
    /// ShowLicenseError
    /// </summary>
    public Func<DependencyObject, string, bool> ShowLicenseError
    {
        // The callback lives on the manager, not on this class. Reading or setting it before
        // Initialize throws, and a later Initialize creates a new manager that does not inherit
        // the previously set callback.
        get => _turboManager.ShowLicenseError;
        set => _turboManager.ShowLicenseError = value;
    }


    public ValidationRule ProductKeyValidation
    {
        get
        {
            // Returns null when the manager does not support ITurboActivate, so a binding that
            // uses this rule gets no rule.
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return null;

            return manageType.ProductKeyValidation;
        }
    }




    #endregion

    #region IHLM

    /// <summary>
    /// RetrieveHLMLicense
    /// </summary>
    /// <returns></returns>
    public async Task<bool> RetrieveHLMLicense(bool fetch = false)
    {
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await ((IHLM)manageType).RetrieveHLMLicense(fetch);
    }


    /// <summary>
    /// RevokeHLMAccessToken
    /// </summary>
    /// <returns></returns>
    public async Task<bool> RevokeHLMAccessToken()
    {
        // Gated on ITurboActivate like the other activation calls, with false as the fallback.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.RevokeHLMAccessToken();
    }

    #endregion



    #region ITurboActivate

    /// <summary>
    /// This is the only member that tolerates a missing manager through the null-conditional. It
    /// then returns a new, empty LicenseInformation on every read, so changes made to that object
    /// are not kept.
    /// </summary>
    public LicenseInformation LicenseInformation
        => _turboManager?.LicenseInformation ?? new LicenseInformation();

    public bool HLMLicenseRetrieved
    {
        get
        {
            // False when the manager lacks ITurboActivate or Initialize has not run.
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return false;

            return manageType.HLMLicenseRetrieved;
        }
    }

    /// <summary>
    /// Dereferenced directly, so Initialize must run first.
    /// </summary>
    public VersionInformation AllowedVersion
        => _turboManager.AllowedVersion;

    /// <summary>
    /// Reports the mode that the manager was initialized with, which was also used in the switch to
    /// pick the manager type.
    /// </summary>
    public LicenseActivationMode LicenseActivationMode
        => _turboManager.LicenseActivationMode;

    public ConversionToFloatingLicense ConvertibleToFloatingLicense
    {
        get
        {
            // NOTALLOWED is the fallback when the manager cannot report convertibility.
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return ConversionToFloatingLicense.NOTALLOWED;

            return manageType.ConvertibleToFloatingLicense;
        }
    }

    /// <summary>
    /// False when there is no ITurboActivate manager.
    /// </summary>
    public bool ActivationsInUse
    {
        get
        {
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return false;

            return manageType.ActivationsInUse;
        }
    }

    /// <summary>
    /// False when there is no ITurboActivate manager.
    /// </summary>
    public bool HasSingleActivation
    {
        get
        {
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return false;

            return manageType.HasSingleActivation;
        }
    }




    /// <summary>
    /// Returns an empty string rather than null when the manager lacks ITurboActivate. The same
    /// applies to ApiHomeUrl and LoginHomeUrl below.
    /// </summary>
    public string HomeUrl
    {
        get
        {
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return "";

            return manageType.HomeUrl;
        }
    }

    public string ApiHomeUrl
    {
        get
        {
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return "";

            return manageType.ApiHomeUrl;
        }
    }

    public string LoginHomeUrl
    {
        get
        {
            var manageType = _turboManager as ITurboActivate;
            if (manageType is null)
                return "";

            return manageType.LoginHomeUrl;
        }
    }

    /// <summary>
    /// Any key is reported invalid when the manager lacks ITurboActivate.
    /// </summary>
    public bool ProductKeyValid(string productKey)
    {
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return manageType.ProductKeyValid(productKey);
    }




    #endregion

    #region ITurboFloat

    /// <summary>
    /// RequestOfflineActivation
    /// </summary>
    /// <param name="productKey"></param>
    /// <returns></returns>
    public async Task<bool> RequestOfflineActivation(string productKey)
    {
        // Although it sits in the ITurboFloat region, this call is gated on ITurboActivate.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;
        return await manageType.RequestOfflineActivation(productKey);
    }

    /// <summary>
    /// ActivateLicenseOffline
    /// </summary>
    /// <param name="activationResponseFileName"></param>
    /// <param name="invokeLicenseChangedEvent"></param>
    /// <returns></returns>
    public async Task<bool> ActivateLicenseOffline(
        string activationResponseFileName
        , bool invokeLicenseChangedEvent)
    {
        // Also gated on ITurboActivate. The caller must state explicitly whether the change event
        // is raised, since there is no default here.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.ActivateLicenseOffline(activationResponseFileName, invokeLicenseChangedEvent);
    }


    /// <summary>
    /// ConvertToFloating
    /// </summary>
    /// <returns></returns>
    public async Task<bool> ConvertToFloating()
    {
        // False when the manager lacks ITurboActivate.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;
        return await manageType.ConvertToFloating();
    }


    /// <summary>
    /// RequestTrialMail
    /// </summary>
    /// <param name="fields"></param>
    /// <returns></returns>
    public async Task<bool> RequestTrialMail(Dictionary<string, string> fields)
    {
        // The fields dictionary is forwarded unchanged.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.RequestTrialMail(fields);
    }

    /// <summary>
    /// SetTrialMailRequested
    /// </summary>
    /// <param name="email"></param>
    public void SetTrialMailRequested(string email)
    {
        // Does nothing when the manager lacks ITurboActivate.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return;

        manageType.SetTrialMailRequested(email);
    }



    /// <summary>
    /// DeactivateLicenseOffline
    /// </summary>
    /// <returns></returns>
    public async Task<bool> DeactivateLicenseOffline(bool invokeLicenseChangedEvent)
    {
        // False when the manager lacks ITurboActivate.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.DeactivateLicenseOffline(invokeLicenseChangedEvent);
    }

    /// <summary>
    /// RemoveAllActivations
    /// </summary>
    /// <param name="softDeactivation"></param>
    /// <returns></returns>
    public async Task<bool> RemoveAllActivations(bool softDeactivation)
    {
        // The softDeactivation flag is forwarded without interpretation.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.RemoveAllActivations(softDeactivation);
    }

    /// <summary>
    /// UpdateLicenseInformation
    /// </summary>
    /// <param name="email"></param>
    /// <param name="firstName"></param>
    /// <param name="lastName"></param>
    /// <returns></returns>
    public async Task<bool> UpdateLicenseInformation(string email
        , string firstName
        , string lastName)
    {
        // The three values are forwarded in the same order: email, first name, last name.
        var manageType = _turboManager as ITurboActivate;
        if (manageType is null)
            return false;

        return await manageType.UpdateLicenseInformation(email, firstName, lastName);
    }



    /// <summary>
    /// RefreshLicense
    /// </summary>
    public async Task RefreshLicense()
    {
        // Unlike most members, this one is gated on ITurboFloat. A manager without it, or a
        // missing manager, makes the call complete immediately without doing anything.
        var manageType = _turboManager as ITurboFloat;
        if (manageType is null)
            return;

        await manageType.RefreshLicense();
    }

    /// <summary>
    /// Cleanup
    /// </summary>
    public async Task Cleanup()
    {
        // Completes without work when the manager lacks ITurboFloat.
        var manageType = _turboManager as ITurboFloat;
        if (manageType is null)
            return;

        await manageType.Cleanup();
    }

    /// <summary>
    /// HasLease
    /// </summary>
    public async Task<bool> HasLease()
    {
        // Reports no lease when the manager lacks ITurboFloat.
        var manageType = _turboManager as ITurboFloat;
        if (manageType is null)
            return false;

        return await manageType.HasLease();
    }

    #endregion

    #region Events

    /// <summary>
    /// OnDeactivated
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnDeactivated(object sender, DeactivationEventArgs e)
    {
        // The delegate is copied to a local before the null check, so a handler removed on another
        // thread between the check and the call cannot cause a null invocation.
        var eventHandler = this.DeactivatedEvent;

        // The manager's sender is passed through, so subscribers see the manager, not this
        // controller, as the sender.
        eventHandler?.Invoke(sender, e);
    }

    private void OnAlertDeactivated(object sender, DeactivationEventArgs e)
    {
        // Same copy-then-invoke pattern as OnDeactivated, forwarding the manager's sender and
        // arguments.
        var eventHandler = this.DeactivatedAlertEvent;

        eventHandler?.Invoke(sender, e);
    }

    /// <summary>
    /// OnLicenseChanged
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnLicenseChanged(object sender, EventArgs e)
    {
        // Raised only for managers subscribed in Initialize. If no one has subscribed to this
        // class, the manager's event is dropped.
        EventHandler eventHandler = this.LicenseChangedEvent;

        eventHandler?.Invoke(sender, e);
    }

    /// <summary>
    /// License Container Changed
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnLicenseInformationChanged(object sender, PropertyChangedEventArgs e)
    {
        // Uses the same local copy as the other handlers, written with an explicit null check
        // instead of ?.Invoke.
        PropertyChangedEventHandler licenseContainerChanged = this.LicenseInformationChanged;
        if (licenseContainerChanged is not null)
        {
            licenseContainerChanged(sender, e);
        }
    }
    #endregion
}
