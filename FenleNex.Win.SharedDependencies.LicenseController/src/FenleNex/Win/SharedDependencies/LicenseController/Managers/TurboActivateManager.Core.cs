/*
 * Wraps the TurboActivate licence library for one device. It activates and deactivates product
 * keys, either online or through request and response files, and starts trials. It turns the
 * library's activation and genuineness checks into a LicenseState on the shared
 * LicenseInformation. Online activation, online deactivation, trial start and licence checks all
 * take one single-slot lock, so a periodic check does not overlap them. Most operations record the
 * previous state and raise the licence-changed event only when it differs afterwards. Initialize
 * must run first, because it creates the library instance and the LicenseInformation that the
 * other members read.
 */
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Reflection;
using System.Windows.Controls;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using log4net;
using wyDay.TurboActivate;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

/// <summary>
/// The TurboActivate manager's state and its ITurboBase, ITurboActivate and IHLM members; the other pieces
/// (TurboActivateManager.N.cs) add the project-licence, HLM-device and periodic-check steps these call.
/// </summary>
internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// One client is shared by all instances. A trial-mail post that takes longer than 10 seconds
    /// throws, and it ends as the offline error.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Static, so the library instance created by the latest Initialize is shared by every manager
    /// instance.
    /// </summary>
    private static wyDay.TurboActivate.TurboActivate _turboActivate;

    /// <summary>
    /// Held by a licence check, an activation and a deactivation, so none of them runs in the middle of another.
    /// </summary>
    private readonly SemaphoreSlim _checkLicenseLock = new(1, 1);

    /// <summary>
    /// Non-null while a periodic loop runs. It also serves as the guard that lets only one loop
    /// start.
    /// </summary>
    private CancellationTokenSource _checkActivationsPeriodicallyCancellationToken;
    private HLMLicense _hLMLicense;
    /// <summary>
    /// Set after a soft removal of all activations, and cleared when the user ignores the pending
    /// activation.
    /// </summary>
    private bool _pendingSoftActivation;
    private bool _deviceActivated;
    private bool _deviceAllowed;
    /// <summary>
    /// True for a check started by the periodic loop and false for a direct one. It is set under
    /// the check lock, so it describes the check now running.
    /// </summary>
    private bool _isCheckLicenseWithLockWithGracePeriod;
    private readonly string _uuid;
    private readonly string _machineName;
    /// <summary>
    /// This value and _graceDaysOnInetErr come from Initialize, default to 0, and are cast to uint
    /// for IsGenuine.
    /// </summary>
    private int _daysBetweenChecks;
    private int _graceDaysOnInetErr;
    private string _licenseFileLocation;

    /// <summary>
    /// Hours between two periodic activation checks.
    /// </summary>
    private int _checkInterval = 24;

    /// <summary>
    /// Seconds to wait after a deactivation before its state is read again.
    /// </summary>
    private int _deactivationGracePeriod = 5;

    public event EventHandler<DeactivationEventArgs> DeactivatedEvent;

    public event EventHandler<DeactivationEventArgs> DeactivatedAlertEvent;

    public TurboActivateManager(IAbstractLogger logger) : base(logger)
    {
        // The machine name identifies this device to the licence manager (device_id and name).
        _machineName = Environment.MachineName;
        // Both fields are the same string, so renaming the machine changes the device id sent to
        // the licence manager.
        _uuid = Environment.MachineName;
    }

    #region Properties

    private string ProductKey => LicenseInformation.ProductKey;

    /// <summary>
    /// These are the same flags ActivateTrial uses by default, that is, with
    /// useIsEligibleForTrialCheck set to true.
    /// </summary>
    private TA_Flags TrialFlags => GetTrialFlags(true);

    public ValidationRule ProductKeyValidation => new ProductKeyValidationRule { LicenseController = this };

    /// <summary>
    /// All three URLs are the apiServer given to Initialize, and RequestTrialMail posts to it.
    /// </summary>
    public string ApiHomeUrl => _server;

    public string HomeUrl => _server;

    public string LoginHomeUrl => _server;

    /// <summary>
    /// False until the HLM licence has been retrieved, because a missing licence counts as zero
    /// activations.
    /// </summary>
    public bool HasSingleActivation => (_hLMLicense?.Activations ?? 0) == 1;

    /// <summary>
    /// A floating licence counts as in use even when no HLM licence has been retrieved.
    /// </summary>
    public bool ActivationsInUse => (_hLMLicense?.UsedActivations ?? 0) > 0 || LicenseInformation.FloatingLicense;

    public bool HLMLicenseRetrieved => _hLMLicense != null;

    public ConversionToFloatingLicense ConvertibleToFloatingLicense
    {
        get
        {
            if (_hLMLicense == null)
                return ConversionToFloatingLicense.ERROR;

            // Only a licence with exactly one activation may become floating. For example, 1
            // activation gives ALLOWED, 3 give NOTALLOWED, and no retrieved licence gives ERROR.
            return HasSingleActivation ? ConversionToFloatingLicense.ALLOWED : ConversionToFloatingLicense.NOTALLOWED;
        }
    }

    #endregion

    #region ITurboBase

    public override void Initialize(LicenseActivationMode licenseType,
        string limeLMGUID,
        string currentAppName,
        Func<VersionInformation, DateTime?, string[], Task<VersionInformation>> allowedToRunFunc,
        bool remoteHLMFloatingEnabled = false,
        int daysBetweenChecks = 0,
        int graceDaysOnInetErr = 0,
        ISettingsProvider settingsProvider = null,
        string apiServer = null,
        string licenseFileLocation = null,
        bool assertUnitTestLogging = false)
    {
        // Initialize only stores settings and creates the library instance. No licence call is
        // made here.
        LicenseActivationMode = licenseType;
        _limeLMGUID = limeLMGUID;
        _appName = currentAppName;
        _getAllowedVersionInformation = allowedToRunFunc;
        _remoteHLMFloatingEnabled = remoteHLMFloatingEnabled;
        _daysBetweenChecks = daysBetweenChecks;
        _graceDaysOnInetErr = graceDaysOnInetErr;
        _settingsProvider = settingsProvider;
        _server = apiServer;
        _licenseFileLocation = licenseFileLocation;

        // The state is unknown until the first CheckLicense.
        LicenseInformation = new LicenseInformation { LicenseState = LicenseState.UKNOWN };

        // Replaces the static library instance, built for the given limeLMGUID.
        _turboActivate = new wyDay.TurboActivate.TurboActivate(limeLMGUID);
    }

    public override async Task CheckLicense()
    {
        // This call waits for the lock, so a manual check queues behind a running activation or
        // periodic check instead of being skipped.
        var previousLicenseState = LicenseInformation.LicenseState;

        await CheckLicenseWithLock(true, false);

        if (previousLicenseState != LicenseInformation.LicenseState)
            OnLicenseChangedEvent();
    }

    /// <summary>
    /// Stops a running loop. Clearing the token lets CheckLicensePeriodically start a new loop
    /// later.
    /// </summary>
    public override async Task Finalize()
    {
        if (_checkActivationsPeriodicallyCancellationToken != null)
        {
            StopCheckingActivationsPeriodically();
            _checkActivationsPeriodicallyCancellationToken = null;
        }

        await Task.CompletedTask;
    }

    #endregion

    #region ITurboActivate

    /// <summary>
    /// Local check of the key format (used while the user types a key): XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX of
    /// uppercase letters and digits, or id############odr / id############uks (as LimeLM's ProductKeyValidationRule).
    /// </summary>
    public bool ProductKeyValid(string productKey)
    {
        // Null is rejected first because Regex.IsMatch throws on a null input.
        if (productKey == null)
            return false;

        // For example, ABCD-1234-EFGH-5678-IJKL-9012-MNOP passes (seven groups of four), while
        // lower-case letters fail the first pattern.
        return Regex.IsMatch(productKey, "([A-Z0-9]{4}-){6}[A-Z0-9]{4}$") || Regex.IsMatch(productKey, "id[0-9]{12}(odr|uks)$");
    }

    public async Task<bool> ActivateLicense(string productKey = null, bool invokeLicenseChangedEvent = true)
    {
        // Without a key the stored one is activated again.
        productKey ??= LicenseInformation.ProductKey;

        // The state before any work. It is compared at the end to decide whether to raise the
        // licence-changed event.
        var previousLicenseState = LicenseInformation.LicenseState;
        LicenseInformation.Error = LicenseError.NONE;
        LicenseInformation.ErrorDescription = null;

        // With no stored key, for example after a deactivation that erased it, this fails with
        // INVALID_KEY.
        if (!ProductKeyValid(productKey))
        {
            LicenseInformation.Error = LicenseError.INVALID_KEY;
            LicenseInformation.ErrorDescription = Localized.LicenseErrorInvalidKey;
            return false;
        }

        // ActivateProjectLicense releases the lock in its finally block before the check below
        // takes it again. The single-slot semaphore is not re-entrant, so this order matters.
        var activated = await ActivateProjectLicense(productKey);
        if (activated)
        {
            // The key is stored only after a successful activation, and then the state is read
            // back from the library.
            LicenseInformation.ProductKey = productKey;
            await CheckLicenseWithLock(true, false);
        }

        // ActivateWithLockAsync passes false, so its reactivation raises no event.
        if (invokeLicenseChangedEvent && previousLicenseState != LicenseInformation.LicenseState)
            OnLicenseChangedEvent();

        return activated;
    }

    public Task<bool> DeactivateLicense(bool eraseProductKey = true, bool invokeLicenseChangedEvent = true)
    {
        return DeactivateLicenseWithLock(eraseProductKey, invokeLicenseChangedEvent);
    }

    public async Task<bool> ActivateLicenseOffline(string activationResponseFileName, bool invokeLicenseChangedEvent = true)
    {
        var previousLicenseState = LicenseInformation.LicenseState;
        LicenseInformation.Error = LicenseError.NONE;

        try
        {
            // Reads the response file obtained for the request written by
            // RequestOfflineActivation. A library error maps to a licence error and returns false.
            _turboActivate.ActivateFromFile(activationResponseFileName);
        }
        catch (TurboActivateException ex)
        {
            HandleTurboActivateException(ex);
            return false;
        }

        await CheckLicenseWithLock(true, false);

        if (invokeLicenseChangedEvent && previousLicenseState != LicenseInformation.LicenseState)
            OnLicenseChangedEvent();

        return true;
    }

    public async Task<bool> RequestOfflineActivation(string productKey)
    {
        LicenseInformation.Error = LicenseError.NONE;

        if (!ProductKeyValid(productKey))
        {
            LicenseInformation.Error = LicenseError.INVALID_KEY;
            LicenseInformation.ErrorDescription = Localized.LicenseErrorInvalidKey;
            return false;
        }

        try
        {
            // The key is saved to the library before the request file is written, so the request
            // is made for this key.
            if (!_turboActivate.CheckAndSavePKey(productKey, TA_Flags.TA_USER))
            {
                LicenseInformation.Error = LicenseError.INVALID_KEY;
                LicenseInformation.ErrorDescription = Localized.LicenseErrorInvalidKey;
                return false;
            }

            // The request goes to the licence file location, or to the temp folder when none was
            // given.
            _turboActivate.ActivationRequestToFile(GetOfflineFileName("ActivationRequest.xml"));
        }
        catch (TurboActivateException ex)
        {
            HandleTurboActivateException(ex);
            return false;
        }

        return await Task.FromResult(true);
    }

    public async Task<bool> DeactivateLicenseOffline(bool invokeLicenseChangedEvent = true)
    {
        var previousLicenseState = LicenseInformation.LicenseState;
        LicenseInformation.Error = LicenseError.NONE;

        try
        {
            _turboActivate.DeactivationRequestToFile(GetOfflineFileName("DeactivationRequest.xml"), true);
        }
        catch (TurboActivateException ex)
        {
            HandleTurboActivateException(ex);
            return false;
        }

        // The state becomes DEACTIVATED as soon as the request file is written, without any answer
        // from the server.
        LicenseInformation.LicenseState = LicenseState.DEACTIVATED;

        if (invokeLicenseChangedEvent && previousLicenseState != LicenseInformation.LicenseState)
            OnLicenseChangedEvent();

        return await Task.FromResult(true);
    }

    public void CheckLicensePeriodically(TimeSpan? interval = null)
    {
        // One periodic check at a time.
        if (_checkActivationsPeriodicallyCancellationToken != null)
            return;

        // The token is created before the loop starts, so a second call returns at once. The
        // default interval is _checkInterval hours, which is 24 unless changed.
        _checkActivationsPeriodicallyCancellationToken = new CancellationTokenSource();
        CheckActivationsPeriodicallyAtInterval(interval ?? TimeSpan.FromHours(_checkInterval));
    }

    public async Task<bool> ActivateTrial(string email, bool useIsEligibleForTrialCheck = true, bool invokeLicenseChangedEvent = true)
    {
        var previousLicenseState = LicenseInformation.LicenseState;
        LicenseInformation.Error = LicenseError.NONE;
        LicenseInformation.ErrorDescription = null;

        if (!LicenseInformationWizardViewModel.ValidEmail(email))
        {
            LicenseInformation.Error = LicenseError.GENERAL;
            LicenseInformation.ErrorDescription = Localized.LicenseErrorInvalidEmail;
            return false;
        }

        // Holding the lock keeps a periodic check from reading the trial state while UseTrial
        // changes it.
        await _checkLicenseLock.WaitAsync();
        try
        {
            _turboActivate.UseTrial(GetTrialFlags(useIsEligibleForTrialCheck), email);

            LicenseInformation.Email = email;
            // The days are read again right after starting. For example, 14 days left gives TRIAL
            // and a true result, while 0 gives TRIALEXPIRED and false.
            LicenseInformation.TrialDaysLeft = (int)_turboActivate.TrialDaysLeft(GetTrialFlags(useIsEligibleForTrialCheck));
            LicenseInformation.LicenseState = LicenseInformation.TrialDaysLeft > 0 ? LicenseState.TRIAL : LicenseState.TRIALEXPIRED;
        }
        catch (TurboActivateException ex)
        {
            // Returning inside the try still runs the finally, so the lock is released on every
            // exit.
            HandleTurboActivateException(ex);
            return false;
        }
        finally
        {
            _checkLicenseLock.Release();
        }

        if (invokeLicenseChangedEvent && previousLicenseState != LicenseInformation.LicenseState)
            OnLicenseChangedEvent();

        // The result reflects the state after the days were read, not only whether UseTrial
        // succeeded.
        return LicenseInformation.LicenseState == LicenseState.TRIAL;
    }

    /// <summary>
    /// Posts the trial request fields (with "email") to the API server; on success the e-mail is marked as requested.
    /// </summary>
    public async Task<bool> RequestTrialMail(Dictionary<string, string> fields)
    {
        // A missing or malformed email field fails before any network call.
        if (!fields.TryGetValue("email", out var email) || !LicenseInformationWizardViewModel.ValidEmail(email))
        {
            LicenseInformation.Error = LicenseError.GENERAL;
            LicenseInformation.ErrorDescription = Localized.LicenseErrorInvalidEmail;
            return false;
        }

        try
        {
            // The whole dictionary is posted form-encoded. Any failure, including a non-success
            // status or the timeout, is reported as offline.
            var response = await _httpClient.PostAsync(ApiHomeUrl, new FormUrlEncodedContent(fields));
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            _log.Error("Trial mail request failed: " + e.Message);
            LicenseInformation.Error = LicenseError.OFFLINE;
            LicenseInformation.ErrorDescription = Localized.LicenseErrorOffline;
            return false;
        }

        SetTrialMailRequested(email);
        return true;
    }

    public void ClearLicense()
    {
        // The periodic loop is stopped before the library deactivation and before
        // LicenseInformation is replaced.
        StopPeriodicalLicenseCheck();

        try
        {
            // The stored key is erased as well. Any library error is logged at info level, and
            // clearing continues.
            _turboActivate.Deactivate(true);
        }
        catch (TurboActivateException ex)
        {
            _log.Info("Nothing to deactivate when clearing the license: " + ex.Message);
        }

        _hLMLicense = null;
        // A fresh LicenseInformation drops the key, e-mail and trial data. The event is raised
        // even when the state was already UNLICENSED.
        LicenseInformation = new LicenseInformation { LicenseState = LicenseState.UNLICENSED };
        OnLicenseChangedEvent();
    }

    public void SetTrialMailRequested(string email)
    {
        // The e-mail is kept in every state; only the state change depends on the state.
        LicenseInformation.Email = email;

        // Only an unlicensed device waits for a requested trial.
        if (LicenseInformation.LicenseState == LicenseState.UNLICENSED)
        {
            LicenseInformation.LicenseState = LicenseState.TRIALREQUESTED;
            OnLicenseChangedEvent();
        }
    }

    /// <summary>
    /// Keeps the owner's contact details of an activated licence.
    /// </summary>
    public async Task<bool> UpdateLicenseInformation(string email, string firstName, string lastName)
    {
        // Returns false and changes nothing when the e-mail is invalid, a name is blank, or the
        // library reports no activation.
        if (!LicenseInformationWizardViewModel.ValidEmail(email) || string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
            return false;

        if (!_turboActivate.IsActivated())
            return false;

        LicenseInformation.Email = email;
        LicenseInformation.FirstName = firstName;
        LicenseInformation.LastName = lastName;

        return await Task.FromResult(true);
    }

    #endregion

    #region IHLM

    /// <summary>
    /// Passes fetch on unchanged to the activation-allowed check.
    /// </summary>
    public Task<bool> RetrieveHLMLicense(bool fetch = false)
    {
        return IsActivationAllowed(fetch);
    }

    public async Task<bool> RemoveAllActivations(bool softDeactivation)
    {
        if (!await IssueHLMAccessToken())
            return false;

        var removed = await HLMAPIHelper.RemoveAllActivations(softDeactivation);
        if (removed)
        {
            // A soft removal leaves the device waiting for reactivation, while a hard one marks it
            // DEACTIVATED. Nothing changes if the removal fails.
            _pendingSoftActivation = softDeactivation;
            LicenseInformation.SoftActivationState = softDeactivation ? SoftActivationState.ACTIVATIONPENDING : SoftActivationState.DEACTIVATED;
        }

        return removed;
    }

    public void IgnorePendingSoftActivation()
    {
        _pendingSoftActivation = false;
        LicenseInformation.SoftActivationState = SoftActivationState.IGNORED;
    }

    public async Task<bool> ConvertToFloating()
    {
        // This is checked before the token request, so a licence that was not retrieved or has
        // several activations returns false without requesting a token.
        if (ConvertibleToFloatingLicense != ConversionToFloatingLicense.ALLOWED)
            return false;

        if (!await IssueHLMAccessToken())
            return false;

        return await HLMAPIHelper.UpdateLicenseModel("floating", _uuid);
    }

    #endregion

    #region Checks

    /// <summary>
    /// Checks the licence under the check lock. Without <paramref name="waitForLock"/> a check that finds the lock
    /// taken is skipped.
    /// </summary>
    private async Task CheckLicenseWithLock(bool waitForLock, bool isCheckLicenseWithLockWithGracePeriod)
    {
        // Periodic checks pass false and try the lock with a zero timeout. A tick that finds an
        // activation or another check running is dropped until the next interval.
        if (waitForLock)
            await _checkLicenseLock.WaitAsync();
        else if (!await _checkLicenseLock.WaitAsync(TimeSpan.Zero))
            return;

        try
        {
            _isCheckLicenseWithLockWithGracePeriod = isCheckLicenseWithLockWithGracePeriod;
            await CheckLicenseInternal();
        }
        finally
        {
            _checkLicenseLock.Release();
        }
    }

    private async Task CheckLicenseInternal()
    {
        // When the device is not activated, the state depends on the trial alone. For example, 5
        // trial days left gives TRIAL, while 0, or no trial started, gives UNLICENSED.
        if (!_turboActivate.IsActivated())
        {
            _deviceActivated = false;
            LicenseInformation.Activated = false;

            // A requested trial stays requested until the trial is started.
            if (LicenseInformation.LicenseState == LicenseState.TRIALREQUESTED)
                return;

            LicenseInformation.TrialDaysLeft = GetTrialDaysLeft();
            LicenseInformation.LicenseState = LicenseInformation.TrialDaysLeft > 0 ? LicenseState.TRIAL : LicenseState.UNLICENSED;
            return;
        }

        _deviceActivated = true;
        LicenseInformation.Activated = true;

        var online = true;
        // Genuine and features-changed both count as LICENSED. A virtual machine gives INVALID
        // with its own error, and any other result is treated as REVOKED.
        switch (_turboActivate.IsGenuine((uint)_daysBetweenChecks, (uint)_graceDaysOnInetErr, false, false))
        {
            case IsGenuineResult.Genuine:
            case IsGenuineResult.GenuineFeaturesChanged:
                LicenseInformation.LicenseState = LicenseState.LICENSED;
                break;
            case IsGenuineResult.InternetError:
                // Offline past the grace days.
                online = false;
                LicenseInformation.LicenseState = LicenseState.OUT_OF_GRACE_PERIOD;
                LicenseInformation.Error = LicenseError.OFFLINE;
                LicenseInformation.ErrorDescription = Localized.LicenseErrorOffline;
                break;
            case IsGenuineResult.NotGenuineInVM:
                LicenseInformation.LicenseState = LicenseState.INVALID;
                LicenseInformation.Error = LicenseError.VIRTUAL_MACHINE;
                break;
            default:
                LicenseInformation.LicenseState = LicenseState.REVOKED;
                break;
        }

        // Both steps run after every check of an activated device, whatever the state. Only the
        // internet-error case passes false.
        await CheckForUpdatesWithStatus(online);
        await ActivateHLMDevice(online);
    }

    private int GetTrialDaysLeft()
    {
        try
        {
            return (int)_turboActivate.TrialDaysLeft(TrialFlags);
        }
        catch (TurboActivateException)
        {
            // No trial has been started.
            return 0;
        }
    }

    /// <summary>
    /// Reads the licence fields stored with the activation; offline, the stored values are still read.
    /// </summary>
    private async Task ProcessLicenseFields(bool offline)
    {
        if (offline)
            _log.Info("Reading the license fields offline");

        // Each field has a fallback for a failed library read or text that does not parse. Text
        // fields become empty; LicenseTypeId and Validity become -1; Seats becomes 0; Pro becomes
        // false; the lists become empty; UpdatesUntil becomes null. The key keeps its previous
        // value.
        LicenseInformation.ProductKey = GetLicenseValue(() => _turboActivate.GetPKey()) ?? LicenseInformation.ProductKey;
        LicenseInformation.Email = GetLicenseValue(() => _turboActivate.GetFeatureValue("Email")) ?? string.Empty;
        LicenseInformation.FirstName = GetLicenseValue(() => _turboActivate.GetFeatureValue("FirstName")) ?? string.Empty;
        LicenseInformation.LastName = GetLicenseValue(() => _turboActivate.GetFeatureValue("LastName")) ?? string.Empty;
        LicenseInformation.LicenseTypeDescription = GetLicenseValue(() => _turboActivate.GetFeatureValue("LicenseTypeDescription")) ?? string.Empty;
        LicenseInformation.LicenseTypeId = int.TryParse(GetLicenseValue(() => _turboActivate.GetFeatureValue("LicenseTypeId")), out var typeId) ? typeId : -1;
        LicenseInformation.Seats = int.TryParse(GetLicenseValue(() => _turboActivate.GetFeatureValue("Seats")), out var seats) ? seats : 0;
        LicenseInformation.Validity = int.TryParse(GetLicenseValue(() => _turboActivate.GetFeatureValue("Validity")), out var validity) ? validity : -1;
        LicenseInformation.Pro = bool.TryParse(GetLicenseValue(() => _turboActivate.GetFeatureValue("Pro")), out var pro) && pro;
        // Features and ClosedBeta are split on commas without trimming. For example, "a,b" gives
        // two entries.
        LicenseInformation.Features = GetLicenseValue(() => _turboActivate.GetFeatureValue("Features"))?.Split(',') ?? new string[0];
        LicenseInformation.ClosedBeta = GetLicenseValue(() => _turboActivate.GetFeatureValue("ClosedBeta"))?.Split(',') ?? new string[0];
        // DateTime.TryParse reads the stored text in the current culture's date format.
        LicenseInformation.UpdatesUntil = DateTime.TryParse(GetLicenseValue(() => _turboActivate.GetFeatureValue("UpdatesUntil")), out var updatesUntil) ? updatesUntil : null;

        await Task.CompletedTask;
    }

    /// <summary>
    /// Turns a library error into null, so one unreadable field does not stop the reading of the
    /// others.
    /// </summary>
    private static string GetLicenseValue(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (TurboActivateException)
        {
            return null;
        }
    }

    private string GetOfflineFileName(string fileName)
    {
        // For example, with no licence file location, ActivationRequest.xml is placed in the
        // user's temp folder.
        return Path.Combine(_licenseFileLocation ?? Path.GetTempPath(), fileName);
    }

    #endregion

    #region Activation and deactivation

    /// <summary>
    /// Saves and activates the key with the licence library.
    /// </summary>
    private async Task<bool> ActivateProjectLicense(string productKey)
    {
        // The lock is held across both saving and activating, so a check cannot run between the
        // two.
        await _checkLicenseLock.WaitAsync();
        try
        {
            if (!_turboActivate.CheckAndSavePKey(productKey, TA_Flags.TA_USER))
            {
                LicenseInformation.Error = LicenseError.INVALID_KEY;
                LicenseInformation.ErrorDescription = Localized.LicenseErrorInvalidKey;
                return false;
            }

            _turboActivate.Activate(null);
            return true;
        }
        catch (TurboActivateException ex)
        {
            HandleTurboActivateException(ex);
            return false;
        }
        finally
        {
            _checkLicenseLock.Release();
        }
    }

    /// <summary>
    /// Activates the stored key again without raising the licence-changed event.
    /// </summary>
    private Task ActivateWithLockAsync()
    {
        return ActivateLicense(null, false);
    }

    /// <summary>
    /// A remote floating licence is leased by registering this device as activated with the licence manager.
    /// </summary>
    private Task<bool> GetFloatingLease()
    {
        return AddHLMActivatedDevice(_uuid, _machineName);
    }

    private async Task<bool> DeactivateLicenseWithLock(bool eraseProductKey, bool invokeLicenseChangedEvent)
    {
        var previousLicenseState = LicenseInformation.LicenseState;
        LicenseInformation.Error = LicenseError.NONE;

        // Only the library deactivation runs under the lock, and the lock is released before the
        // periodic loop is stopped.
        await _checkLicenseLock.WaitAsync();
        try
        {
            _turboActivate.Deactivate(eraseProductKey);
        }
        catch (TurboActivateException ex)
        {
            HandleTurboActivateException(ex);
            return false;
        }
        finally
        {
            _checkLicenseLock.Release();
        }

        // Reached only after a successful deactivation. On a library error the method has already
        // returned false, and the only state change is what the error mapping set.
        StopPeriodicalLicenseCheck();
        _deviceActivated = false;
        LicenseInformation.Activated = false;
        LicenseInformation.LicenseState = LicenseState.DEACTIVATED;
        // The in-memory key is cleared only when the library was also told to erase it.
        if (eraseProductKey)
            LicenseInformation.ProductKey = null;

        if (invokeLicenseChangedEvent && previousLicenseState != LicenseInformation.LicenseState)
            OnLicenseChangedEvent();

        return true;
    }

    /// <summary>
    /// Maps an error of the licence library to the licence error shown to the user.
    /// </summary>
    private void HandleTurboActivateException(TurboActivateException ex)
    {
        _log.Error("TurboActivate: " + ex.GetType().Name + ": " + ex.Message);

        // Cases are tried from top to bottom, and the first matching exception type decides. Key,
        // trial, TLS and offline errors get a localized description. NotActivatedException changes
        // only the state.
        switch (ex)
        {
            case NotActivatedException:
                // Nothing is activated on this device.
                LicenseInformation.LicenseState = LicenseState.UNLICENSED;
                return;
            case InvalidProductKeyException:
                LicenseInformation.Error = LicenseError.INVALID_KEY;
                LicenseInformation.ErrorDescription = Localized.LicenseErrorInvalidKey;
                return;
            case PkeyRevokedException:
            case AccountCanceledException:
                LicenseInformation.Error = LicenseError.BLOCKED;
                break;
            case PkeyMaxUsedException:
                LicenseInformation.Error = LicenseError.NO_ACTIVATIONS_LEFT;
                break;
            case VirtualMachineException:
                LicenseInformation.Error = LicenseError.VIRTUAL_MACHINE;
                break;
            case AlreadyActivatedException:
                LicenseInformation.Error = LicenseError.ALREADY_ACTIVATED;
                break;
            case TrialExpiredException:
            case NoMoreTrialsAllowedException:
            case AlreadyVerifiedTrialException:
            case TrialExtUsedException:
            case TrialExtExpiredException:
                LicenseInformation.Error = LicenseError.TRIAL_NOT_ELIGIBLE;
                LicenseInformation.ErrorDescription = Localized.LicenseErrorTrialNotEligible;
                return;
            case InternetTLSException:
                LicenseInformation.Error = LicenseError.TLS_ERROR;
                LicenseInformation.ErrorDescription = Localized.LicenseErrorTLS;
                return;
            case InternetException:
                LicenseInformation.Error = LicenseError.OFFLINE;
                LicenseInformation.ErrorDescription = Localized.LicenseErrorOffline;
                return;
            case DateTimeException:
            case TrialDateCorruptedException:
                LicenseInformation.Error = LicenseError.DATETIME_TAMPERED;
                break;
            case PermissionException:
                LicenseInformation.Error = LicenseError.PERMISSION_ERROR;
                break;
            default:
                LicenseInformation.Error = LicenseError.LIME_ERROR;
                break;
        }

        // Reached only by the cases that break. For example, a revoked key shows BLOCKED with the
        // library's own message.
        LicenseInformation.ErrorDescription = ex.Message;
    }

    private void OnDeactivatedEvent(DeactivationType deactivationType)
    {
        var args = new DeactivationEventArgs(deactivationType);

        // A soft deactivation is announced as an alert first.
        if (deactivationType == DeactivationType.SOFT)
            DeactivatedAlertEvent?.Invoke(this, args);

        // Every deactivation type raises this event, and a soft one raises it after the alert.
        DeactivatedEvent?.Invoke(this, args);
    }

    #endregion

    #region Periodic checks and HLM devices

    private async void CheckActivationAtInterval(TimeSpan interval, CancellationTokenSource cancellationTokenSource)
    {
        try
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                // The wait comes before each check, so the first check runs one full interval
                // after the start. Cancelling during the wait ends the loop through
                // OperationCanceledException.
                await Task.Delay(interval, cancellationTokenSource.Token);

                var previousLicenseState = LicenseInformation.LicenseState;
                // This check does not wait for the lock and sets the grace-period flag. If the
                // lock is busy, the tick changes nothing and raises no event.
                await CheckLicenseWithLock(false, true);

                if (previousLicenseState != LicenseInformation.LicenseState)
                    OnLicenseChangedEvent();
            }
        }
        catch (OperationCanceledException)
        {
            _log.Debug("Periodic license check stopped");
        }
    }

    /// <summary>
    /// Converts hours to a TimeSpan, and has no effect while a loop already runs.
    /// </summary>
    private void CheckActivationsPeriodically(int checkIntervalHours)
    {
        CheckLicensePeriodically(TimeSpan.FromHours(checkIntervalHours));
    }

    private void StopPeriodicalLicenseCheck()
    {
        // Does nothing when no loop runs. Clearing the token afterwards lets a new loop start.
        if (_checkActivationsPeriodicallyCancellationToken == null)
            return;

        StopCheckingActivationsPeriodically();
        _checkActivationsPeriodicallyCancellationToken = null;
    }

    private async Task<bool> AddHLMAllowedDevice(string deviceId)
    {
        if (!await IssueHLMAccessToken())
            return false;

        // The result is also kept in _deviceAllowed. Without a token the method returns false and
        // leaves the field unchanged.
        _deviceAllowed = await HLMAPIHelper.AddAllowedDevice(deviceId);
        return _deviceAllowed;
    }

    private async Task<bool> AddHLMActivatedDevice(string deviceId, string name)
    {
        if (!await IssueHLMAccessToken())
            return false;

        return await HLMAPIHelper.AddActivatedDevice(deviceId, name);
    }

    #endregion
}
