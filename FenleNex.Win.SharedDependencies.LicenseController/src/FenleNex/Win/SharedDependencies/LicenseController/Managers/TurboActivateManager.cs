/*
 * Wraps a TurboActivate library instance to activate product keys, check that a license is
 * genuine, run trials and copy the library's license data into LicenseInformation. Activate is the
 * main activation path: a genuine result re-reads the license state, loads library data, may start
 * a remote floating soft activation, saves the key and may begin a trial, while internet or lock
 * errors can fall back to a soft activation based on the cached HLM license. A semaphore with one
 * slot serializes genuineness checks, time updates and deactivation; CheckLicenseWithLock skips
 * its work instead of waiting when that slot is taken. The periodic license check reuses
 * CheckLicenseWithLock and then refreshes trial eligibility from HLMAPIHelper.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using wyDay.TurboActivate;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.LicenseManager;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using FenleNex.Win.SharedDependencies.Managers;
using FenleNex.Win.SharedDependencies.Models;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.UpdateController.Const;
using FenleNex.Win.SharedDependencies.UpdateController.Http;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Versioning;
using System.IO;
using System.Net.Http;
using StringComparer = System.StringComparer;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Localization;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

// ReSharper disable once InconsistentNaming
// ReSharper disable once ClassNeverInstantiated.Global
internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    /// <summary>
    /// Static, so every instance shares one library handle; members dereference it with the
    /// null-forgiving operator, so it must be assigned before they run.
    /// </summary>
    private static wyDay.TurboActivate.TurboActivate? _turboActivate;

    private HttpClient? _httpClient;

    /// <summary>
    /// Guards SubscribeForTrialCheck so the TrialExpired callback is assigned only once per
    /// instance.
    /// </summary>
    private bool _trialCallbackSubscription;

    /// <summary>
    /// One slot. UpdateTime and Deactivate wait for it; CheckLicenseWithLock only tries with a zero
    /// timeout; UpdateGenuineState takes it only when asked, because CheckLicenseInternal already
    /// runs inside it and SemaphoreSlim is not reentrant, so a second wait there would block
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _checkLicenseLock = new(1, 1);

    /// <summary>
    /// Set when periodic checks start and cleared by StopPeriodicalLicenseCheckIfNeeded; Activate
    /// also reads it to decide whether to begin a trial.
    /// </summary>
    private bool _periodicalLicenseCheckInitialized;
    /// <summary>
    /// When false, SoftActivateRemoteFloatingIfNeeded returns at once.
    /// </summary>
    private bool _activateRemoteFloating;
    /// <summary>
    /// Passed to IsGenuine cast to uint, together with the grace days below, so both are expected
    /// to be non-negative.
    /// </summary>
    private int _daysBetweenChecks;
    private int _graceDaysOnInetErr;
    /// <summary>
    /// Cached license record; soft activation, trial eligibility and the periodic check read it,
    /// and DevLicense replaces it.
    /// </summary>
    private HLMLicense? _hLMLicense;
    /// <summary>
    /// Cancelled and cleared by CheckActivationsPeriodically and
    /// StopPeriodicalLicenseCheckIfNeeded.
    /// </summary>
    private CancellationTokenSource? _checkActivationsPeriodicallyCancellationToken;
    /// <summary>
    /// Set when a soft activation grants FEATURE_ONLY or a trial becomes eligible; cleared when the
    /// trial expires or when CheckTrialEligibility finds no active trial and no seats.
    /// </summary>
    private bool _pendingSoftActivation;
    /// <summary>
    /// Substituted, with the machine name below, into the offline readme placeholders.
    /// </summary>
    private readonly string _uuid;
    private readonly string _machineName;
    private int _checkInterval;
    private int _deactivationGracePeriod;

    public event EventHandler<DeactivationEventArgs>? DeactivationPending;

    /// <summary>
    /// Raised after each completed license check that passes CheckTaskResult, carrying the current
    /// state and error whether or not the state changed.
    /// </summary>
    public event EventHandler<DeactivationEventArgs>? Deactivated;

    /// <summary>
    /// Stores the settings provider and floating flag, configures supported settings from the
    /// public key, points HLMAPIHelper at the license manager endpoints and keeps the day counts
    /// later passed to IsGenuine.
    /// </summary>
    private void Init(
        LicenseActivationMode licenseActivationMode,
        string privateKey,
        string publicKey,
        Func<VersionInformation, DateTime?,
            string[], Task<VersionInformation> >
            getLatestVersionHandler,
        int daysBetweenChecks,
        int graceDaysOnInetErr,
        bool useHLMAutoActivation,
        string hlmProductGuid,
        ISettingsProvider settingsProvider,
        bool activateRemoteFloating
    )
    {
        _settingsProvider = settingsProvider;

        _activateRemoteFloating = activateRemoteFloating;

        SetSupportedSettings(publicKey);
        HLMAPIHelper.Initialize(ApiLicenseManagerTokensUrl, ApiLicenseManagerLicensesUrl);

        _daysBetweenChecks = daysBetweenChecks;
        _graceDaysOnInetErr = graceDaysOnInetErr;
    }

    /// <summary>
    /// Forced offline saves the key with the system flag and refreshes LicenseInformation;
    /// otherwise the online path with the user flag is used.
    /// </summary>
    protected override Task<bool> CheckAndSavePKeyCore(string productKey, string hardwareHash, bool forceOfflineActivation)
    {
        if (forceOfflineActivation)
        {
            return CheckAndSavePKeyOffline(productKey);
        }

        return CheckAndSavePKeyOnline(productKey);
    }

    protected override Task<bool> ActivateCore(string productKey, string hardwareHash)
    {
        // Only a 32-character hash is recorded in CheckSum, under the key "ActivateCore"; hashes
        // of other lengths are ignored.
        if (hardwareHash.Length == 32)
        {
            CheckSum.Add($"{nameof(ActivateCore)}", hardwareHash);
        }

        return CheckAndSavePKeyOnline(productKey);
    }

    private async Task<bool> CheckAndSavePKeyOnline(string productKey)
    {
        var productKeyType = TA_Flags.TA_USER;

        var result = _turboActivate!.CheckAndSavePKey(productKey, productKeyType);

        if (result)
        {
            
            return false;
        }

        // A rejected key records why in LicenseInformation.Error and ErrorDescription through the
        // helper.
        var deactivationTriggered = HandleKnownPKeyActivationCodes(productKey);

        return deactivationTriggered;
    }

    private async Task<bool> Activate(string productKey, string email, bool useEligibleForTrialCheck = true,
        bool invokeLicenseChangedEvent = true)
    {
        // Activation proceeds only from UNLICENSED, so an already licensed, trial or
        // soft-activated state returns false without contacting the library.
        if (LicenseInformation.LicenseState != LicenseState.UNLICENSED)
        {
            return false;
        }

        var result = await ActivateAsync(device: productKey, email);

        switch (result.AsActivateResultEnum())
        {
            case ActivateResult.Genuine:

                // Requires _hLMLicense to be set, because that method dereferences it; if
                // automatic checks are allowed it marks the periodic check as started.
                BeginPeriodicalLicenseCheckIfNeeded();

                // Both trailing flags are false, and the configured check and grace days decide
                // how long offline use stays valid.
                LicenseInformation.LicenseState = _turboActivate!.IsGenuine(
                    (uint) _daysBetweenChecks,
                    (uint) _graceDaysOnInetErr,
                    false,
                    false).AsLicenseStateEnum();

                await LoadLicenseInformationFromLibrary();

                // Runs after the state has been recomputed, so a floating soft activation only
                // goes ahead if the state is still UNLICENSED.
                await SoftActivateRemoteFloatingIfNeeded(useEligibleForTrialCheck, invokeLicenseChangedEvent);

                // Save product key
                await Services.LicenseRepositoryService!.SaveProductKey(productKey);

                // Worked case: when the license does not allow automatic checks,
                // BeginPeriodicalLicenseCheckIfNeeded returns without setting the flag, so a
                // caller asking for the trial check starts the trial here; when checks were
                // allowed the flag is already true and the trial is skipped.
                if (useEligibleForTrialCheck && _periodicalLicenseCheckInitialized is false)
                {
                    // Start using the trial first.
                    _turboActivate.UseTrial(
                        TrialFlags,
                        null);
                }

                return true;

            // An internet error may still yield a soft activation from the cached license; if
            // LicenseInformation ends up activated the method returns false without marking the
            // key bad.
            case ActivateResult.InetErr:
                await SoftActivateHdRemoteKeyIfNeeded(productKey);
                if (LicenseInformation.Activated)
                {
                    _log.Info($"{nameof(LicenseInformation.Activated)}:{nameof(ActivateResult.InetErr)}");
                    return false;
                }

                break;
            // Returns false in both branches and never marks the key bad; a soft activation is
            // tried only when the machine is not already activated.
            case ActivateResult.CancelAndLocked:
                if (LicenseInformation.Activated)
                {
                    _log.Info($"{nameof(LicenseInformation.Activated)}:{nameof(ActivateResult.CancelAndLocked)}");
                    return false;
                }

                await SoftActivateHdRemoteKeyIfNeeded(productKey);
                return false;

            default:
                _log.Error(
                    $"Default Activate Error Check: {nameof(Activate)}->{nameof(ActivateAsync)}");
                break;
        }

        // Reached for an internet error that produced no activation and for every unlisted result.
        _turboActivate!.SignalProductKeyBad();

        return false;
    }

    private async Task SoftActivateHdRemoteKeyIfNeeded(string productKey)
    {
        // Needs a cached license, a free seat and a matching key. Example: 2 activations of 3
        // seats gives 3 > 3, false, so it proceeds; 3 of 3 gives 4 > 3 and returns.
        if (
            _hLMLicense == null ||
            _hLMLicense.Activations + 1 > _hLMLicense.Seats ||
            productKey != _hLMLicense.PlainLicenseKey
        )
        {
            return;
        }

        // Grants a feature-only state without consuming an activation in the library.
        LicenseInformation.LicenseState = LicenseState.FEATURE_ONLY;
        LicenseInformation.Activated = true;

        _pendingSoftActivation = true;

        await LoadLicenseInformationFromLibrary();
        BeginPeriodicalLicenseCheckIfNeeded();
    }

    private async Task SoftActivateRemoteFloatingIfNeeded(
        bool useEligibleForTrialCheck,
        bool invokeLicenseChangedEvent)
    {
        // Does nothing unless remote floating activation was requested in Init.
        if (!_activateRemoteFloating)
        {
            return;
        }

        _log.Info("Activating Remote Floating license");
        var prevLicenseState = LicenseInformation.LicenseState;
        if (prevLicenseState != LicenseState.UNLICENSED)
        {
            // Hard activation required: this will consume one of their activations
            return;
        }

        // Set before the check is started so that later calls see a non-UNLICENSED state and
        // return at the guard above.
        LicenseInformation.LicenseState = LicenseState.FEATURE_ONLY;

        // Do not block when doing this.
        _ = CheckLicenseWithLock(
            isCheckLicenseWithLockWithGracePeriod: false,
            useEligibleForTrialCheck,
            invokeLicenseChangedEvent: invokeLicenseChangedEvent);
    }

    /// <summary>
    /// Returns false on every path; it only records the error when the state is not one of the
    /// genuine or trial-genuine states.
    /// </summary>
    private bool HandleKnownPKeyActivationCodes(string productKey)
    {
        if (LicenseInformation.LicenseState == LicenseState.GENUINE ||
            LicenseInformation.LicenseState == LicenseState.GENUINE_NOT_VALIDATED_YET ||
            LicenseInformation.LicenseState == LicenseState.TRIAL_GENUINE_NOT_VALIDATED_YET ||
            LicenseInformation.LicenseState == LicenseState.TRIAL_GENUINE)
        {
            return false;
        }

        // If the library still holds this exact key, the key was deactivated on this machine; any
        // other key is reported as used on another machine.
        var isDeactivatedSymmetricKey = _turboActivate!.ProductKey == productKey;
        if (isDeactivatedSymmetricKey)
        {
            _log.Error(LicenseError.KEY_DEACTIVATED_FROM_SAME_PC.ToString());
            LicenseInformation.Error = LicenseError.KEY_DEACTIVATED_FROM_SAME_PC;
            LicenseInformation.ErrorDescription = Localized.KeyDeactivatedFromSamePc;
            return false;
        }

        _log.Error(LicenseError.KEY_ALREADY_CONSUMED_OTHER_PC.ToString());
        LicenseInformation.Error = LicenseError.KEY_ALREADY_CONSUMED_OTHER_PC;
        LicenseInformation.ErrorDescription = Localized.KeyAlreadyConsumedOtherPc;

        return false;
    }

    private bool IsEligibleForTrial()
    {
        var license = _hLMLicense;

        // A null license also fails; the logging below uses null-conditional access so it still
        // works in that case.
        if (license == null || license.IsTrialEligible == false || license.IsTrialActivationAllowed() == false)
        {
            _log.Debug("Cannot use trial for license");
            _log.Debug(nameof(license.IsTrialEligible) + ": " + license?.IsTrialEligible);
            _log.Debug(nameof(license.IsTrialActivationAllowed) + ": " + license?.IsTrialActivationAllowed());
            return false;
        }

        return true;
    }

    private bool HasSingleActivation()
    {
        // A missing license counts as zero activations, so only exactly one activation returns
        // true.
        return (_hLMLicense?.Activations ?? 0) == 1;
    }

    private static TA_Flags GetTrialFlags(bool useVerifiedTrial)
    {
        return TA_Flags.TA_SYSTEM | TA_Flags.TA_VERIFIED_TRIAL;
    }

    public void InitTrial(
        DateTime trialExpirationDate, TrialType trialType)
    {
        // The library receives the expiry date in UTC.
        var utcExpirationDate = trialExpirationDate.ToUniversalTime();

        if (trialType == TrialType.TIME_LIMITED)
        {
            // An activated machine keeps its library trial data unchanged; only the message below
            // is logged.
            if (!_turboActivate!.IsActivated())
            {
                _turboActivate.SetTrialData(utcExpirationDate);
            }

            _log.Info("Initialize Time Limited Trial with expiration date " + trialExpirationDate);
        }
        else if (trialType == TrialType.FEATURE_LIMITED)
        {
            _log.Info("Initialize Feature Limited Trial");
        }
        else if (trialType == TrialType.VALUE_LIMITED)
        {
            _log.Info("Initialize Value Limited Trial");
        }
    }

    private void SubscribeForTrialCheck(string trialDLLPath)
    {
        if (_trialCallbackSubscription)
        {
            return;
        }

        _log.Debug("Subscribing for trial check");

        // Assigned once because of the guard above; later calls leave the callback as it is.
        _turboActivate!.TrialExpired = OnTrialExpired;

        _trialCallbackSubscription = true;
    }

    /// <summary>
    /// Called by the library when the trial ends; drops the state to UNLICENSED, clears the pending
    /// soft activation and SKUs, and marks floating conversion as not verifiable.
    /// </summary>
    private void OnTrialExpired(
        long expirationDate)
    {
        _log.Debug("Trial is expired");

        LicenseInformation.TrialDaysLeft = 0;
        LicenseInformation.LicenseState = LicenseState.UNLICENSED;

        _pendingSoftActivation = false;

        ClearSkus();

        ConversionToFloatingLicenseEligibility = ConversionToFloatingLicense.CANNOT_VALIDATE;
    }

    private void CheckTrialExpirationGenuine()
    {
        // Soft-activated feature-only states skip the library trial check.
        if (LicenseInformation.LicenseState == LicenseState.FEATURE_ONLY)
        {
            return;
        }

        _turboActivate!.IsTrialGenuine();
    }

    private async Task<bool> CheckAndSavePKeyOffline(string productKey)
    {
        // The library's result is returned, but LicenseInformation is refreshed whether the key
        // was accepted or not.
        var result = _turboActivate!.CheckAndSavePKey(productKey, TA_Flags.TA_SYSTEM);

        await LoadLicenseInformationFromLibrary();

        return result;
    }

    private enum ReadMeType
    {
        Offline = 0,
        OfflineDeactivation
    }

    /// <summary>
    /// Returns null when the resource is missing or cannot be read, logging the exception; the
    /// stream is disposed together with the reader.
    /// </summary>
    private string? GetContentFromOfflineResourceName(
        string embeddedResourceName)
    {
        try
        {
            var lsmDocxStream = typeof(TurboActivateManager).Assembly
                .GetManifestResourceStream(embeddedResourceName)
                ?? throw new InvalidOperationException($"No such embedded resource with name '{embeddedResourceName}'");

            using var reader = new StreamReader(lsmDocxStream);
            var activationReadText = reader.ReadToEnd();
            return activationReadText;
        }
        catch (Exception ex)
        {
            _log.Error(ex);
        }
        return null;
    }

    private string GetOfflineActivationReadMe(
        ReadMeType readMeType, string productKey)
    {
        var readMeCaption = OfflineReadMe;

        // The resource name comes from localized strings, so the readme file follows the UI
        // language.
        var embeddedResourceName = readMeType switch
        {
            ReadMeType.Offline => Localized.OfflineActivationReadMe,
            ReadMeType.OfflineDeactivation => Localized.OfflineDeactivationReadMe,
            _ => throw new ArgumentOutOfRangeException(nameof(readMeType))
        };

        var activationReadText = GetContentFromOfflineResourceName(embeddedResourceName);

        // Without readable content only the caption is returned.
        if (activationReadText == null)
        {
            return readMeCaption;
        }

        activationReadText = activationReadText.Replace("[INSERT_UUID]", _uuid);
        activationReadText = activationReadText.Replace("[INSERT_PRODUCTKEY]", productKey);
        // The device and machine-name placeholders both receive the machine name.
        activationReadText = activationReadText.Replace("[INSERT_DEVICE]", _machineName);
        activationReadText = activationReadText.Replace("[INSERT_MACHINE_NAME]", _machineName);
        activationReadText = activationReadText.Replace("[INSERT_SUPPORT_URL]", SupportUrl);
        activationReadText = activationReadText.Replace("[INSERT_PRODUCT_FULL_NAME]", AppData.FullName);
        // Caption, one blank line, then the filled-in body.
        return readMeCaption + Environment.NewLine + Environment.NewLine + activationReadText;
    }

    private void SaveActivationFile(string pathToActivationFile)
    {
        var bundleReadMe = GetOfflineActivationReadMe(ReadMeType.Offline, this.RegisteredProductKey);
        
        // Puts the readme beside the activation file with the registered machine id as extension.
        // Example: a path ending in act.xml with id ABC becomes act.ABC in the same folder.
        var txtPath = Path.ChangeExtension(pathToActivationFile, this.RegisteredMachineId);
            File.WriteAllText(
            txtPath,
            bundleReadMe);
    }

    private void SaveActivationFile(string activationResponse, string pathToActivationFile)
    {
        // The readme path is taken from the requested name, before any renaming below, so it keeps
        // the original base name.
        SaveActivationFile(pathToActivationFile);

        // check to make sure the file doesn't exist already
        if (File.Exists(pathToActivationFile))
        {
            // Picks the first free numbered name. Example: if act.xml exists, act (1).xml is
            // tried, then act (2).xml, and so on.
            int index = 1;

            while (true)
            {
                var newActivationFileName = Path.Combine(
                    Path.GetDirectoryName(pathToActivationFile) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(pathToActivationFile) + " (" + index + ")"
                    + Path.GetExtension(pathToActivationFile));

                if (!File.Exists(newActivationFileName))
                {
                    pathToActivationFile = newActivationFileName;
                    break;
                }

                index++;
            }
        }

        // save the file
        File.WriteAllText(pathToActivationFile, activationResponse);
    }

    private void ShowFileInFileBrowser(string path)
    {
        try
        {
            // Failures to open the file browser are logged and not rethrown.
            FileFolderHelper.ShowItemsInNativeFileBrowser(new[] { path });
        }
        catch (Exception ex)
        {
            _log.Error(ex);
        }
    }

    private async Task BeginPeriodicalLicenseCheckIfNeeded()
    {
        // Starts only once; a return at the permission check below leaves the flag false, so a
        // later call can try again.
        if (_periodicalLicenseCheckInitialized)
        {
            return;
        }

        var hLMLicense = _hLMLicense!;

        if (hLMLicense.IsAutomaticChecksAllowed() == false)
        {
            _log.Debug("Periodical license check is not allowed");
            _log.Debug(nameof(hLMLicense.AllowOfflineUse) + ": " + hLMLicense.AllowOfflineUse);
            return;
        }

        _periodicalLicenseCheckInitialized = true;

        _log.Info("Initialize periodical license check...");

        // The first interval comes from the license; a reset replaces it with the fixed hour
        // frequency.
        var currentInterval = hLMLicense.GetCurrentAutomaticCheckDelay();

        _log.Info("Initial interval: " + currentInterval);

        // Declared before assignment so the resetInterval lambda can capture it and change its
        // Interval.
        CheckActivationsPeriodicallyArgument checkActivationsPeriodicallyArgument = null!;
        checkActivationsPeriodicallyArgument = new CheckActivationsPeriodicallyArgument(
            interval: currentInterval,
            resetInterval: () =>
            {
                _log.Info("Reset automatic license check interval to default");

                // Back to min interval.
                var newMinLicenseCheckInterval = TimeSpan.FromHours(AutomaticLicenseCheckFrequencyHours);

                checkActivationsPeriodicallyArgument.Interval = newMinLicenseCheckInterval;
            },
            checkLicense: async () =>
            {
                // Gives a pending floating soft activation a chance before each check.
                await SoftActivateRemoteFloatingIfNeeded(
                    false,
                    invokeLicenseChangedEvent: true);

                // If checkLicenseWithLockAsync is already called, return.
                if (await CheckLicenseWithLock(
                        isCheckLicenseWithLockWithGracePeriod: true,
                        useEligibleForTrialCheck: false,
                        invokeLicenseChangedEvent: true) == false)
                {
                    return;
                }

                // Trial eligibility is refreshed only when the activation identifier check passes.
                if (await TrialCallback.IsActivationIdentifierSymmetric(true) == false)
                {
                    return;
                }

                // Also start checking if trial is eligible now.
                await CheckTrialEligibility();
            });

        RunPeriodicalLicenseCheck(checkActivationsPeriodicallyArgument);
    }

    private async Task<bool> CheckTrialEligibility()
    {
        var hLMLicense = _hLMLicense!;

        // Fetches current trial data from the license manager and replaces the cached trial
        // section before the eligibility test reads it.
        var newLicenseDetails = await HLMAPIHelper.GetNewLicenseDetails(hLMLicense.LicenseId);
        var trialNewData = newLicenseDetails.Trial;
        var hLMTrialData = HLMLicenseMarshaler.ToHLMTrialData(trialNewData);
        hLMLicense.Trial = hLMTrialData;

        if (IsEligibleForTrial())
        {
            _pendingSoftActivation = true;
            await SoftActivateRemoteFloatingIfNeeded(
                useEligibleForTrialCheck: false,
                invokeLicenseChangedEvent: true);
        }
        else if (_pendingSoftActivation &&
                 hLMTrialData is {IsTimeLimitedTrialActive: false, IsValueLimitedTrialActive: false} &&
                 hLMLicense.Seats == 0)
        {
            _pendingSoftActivation = false;
            LicenseInformation.LicenseState = LicenseState.UNLICENSED;
            await LoadLicenseInformationFromLibrary();
            return false;
        }

        // True is returned both when the trial is eligible and when nothing needed revoking.
        return true;
    }

    public async Task UpdateTime(DateTime newDateTime)
    {
        // Waits without a timeout, so a time update queues behind a running license check.
        await _checkLicenseLock.WaitAsync();

        try
        {
            // Converted to UTC
            _turboActivate!.UpdateTime(newDateTime.ToUniversalTime());
        }
        finally
        {
            _checkLicenseLock.Release();
        }
    }

    public async Task<bool> Deactivate(bool removeDataFiles)
    {
        // Serialized with license checks so a deactivation cannot interleave with IsGenuine;
        // LicenseInformation is refreshed before the library's result is returned.
        await _checkLicenseLock.WaitAsync();

        try
        {
            var success = _turboActivate!.Deactivate(removeDataFiles);
            await LoadLicenseInformationFromLibrary();
            return success;
        }
        finally
        {
            _checkLicenseLock.Release();
        }
    }

    private async Task<bool> CheckLicenseWithLock(
        bool isCheckLicenseWithLockWithGracePeriod = false,
        bool useEligibleForTrialCheck = false,
        bool invokeLicenseChangedEvent = true)
    {
        // An expired trial is not rechecked at all.
        if (LicenseInformation.LicenseState == LicenseState.TRIAL_EXPIRED)
        {
            return false;
        }

        // A zero timeout only tries to take the slot, so a concurrent caller gets false
        // immediately instead of blocking.
        if (await _checkLicenseLock.WaitAsync(TimeSpan.Zero) == false)
        {
            return false;
        }

        try
        {
            await CheckLicenseInternal(
                isCheckLicenseWithLockWithGracePeriod,
                useEligibleForTrialCheck,
                invokeLicenseChangedEvent);

            // True means a check ran to completion, not that the license is valid.
            return true;
        }
        finally
        {
            _checkLicenseLock.Release();
        }
    }

    /// <summary>
    /// Daily check done by the grace period.
    /// 1. If the user went offline and their device was never revoked, we'll
    /// let them offline until the grace period done. Since we assume
    /// their device was not revoked within the grace period window.
    ///
    /// 2. When the device was revoked by the license manager, their license
    /// state changes to "Unlicensed". Grace period doesn't affect this case.
    /// </summary>
    private async Task CheckLicenseInternal(
        bool isCheckLicenseWithLockWithGracePeriod,
        bool useEligibleForTrialCheck,
        bool invokeLicenseChangedEvent)
    {
        // acquireLock is false because CheckLicenseWithLock already holds the semaphore.
        await UpdateGenuineState(acquireLock: false, isCheckLicenseWithLockWithGracePeriod);

        if (CheckTaskResult() == false)
        {
            return;
        }

        // Refreshing with processingStoredLicense also retries the saved product key, which only
        // proceeds from UNLICENSED.
        await RefreshLicenseInformation(processingStoredLicense: true);

        if (useEligibleForTrialCheck)
        {
            await CheckTrialEligibility();
        }

        // Copied to a local first so that a handler unsubscribing between the null test and the
        // call cannot cause a null invocation.
        var publishingEvent = Deactivated;
        publishingEvent?.Invoke(
            this,
            new DeactivationEventArgs(LicenseInformation.LicenseState, LicenseInformation.Error));

        if (invokeLicenseChangedEvent)
        {
            InvokeLicenseChanged(EventArgs.Empty);
        }
    }

    private async Task UpdateGenuineState(bool acquireLock, bool isCheckLicenseWithLockWithGracePeriod)
    {
        if (acquireLock)
        {
            await _checkLicenseLock.WaitAsync();
        }

        try
        {
            var isActivationIdentifierSymmetric =
                await TrialCallback.IsActivationIdentifierSymmetric(isCheckLicenseWithLockWithGracePeriod);

            // When the identifier check fails, the stored license state is left unchanged.
            if (isActivationIdentifierSymmetric is false)
            {
                return;
            }

            IsGenuineResult result = _turboActivate!.IsGenuine(
                (uint)_daysBetweenChecks,
                (uint)_graceDaysOnInetErr,
                false,
                false);

            LicenseInformation.LicenseState = result.AsLicenseStateEnum();
        }
        finally
        {
            if (acquireLock)
            {
                _checkLicenseLock.Release();
            }
        }
    }

    private async Task RefreshLicenseInformation(bool processingStoredLicense)
    {
        await LoadLicenseInformationFromLibrary();

        if (processingStoredLicense)
        {
            await ActivateStoredProductKey();
        }
    }

    public async Task CheckActivationsPeriodically()
    {
        // Stops the periodic check rather than running one: the token is cancelled, disposed and
        // cleared, and nothing happens when there is none.
        if (_checkActivationsPeriodicallyCancellationToken is null)
        {
            return;
        }

        await _checkActivationsPeriodicallyCancellationToken.CancelAsync();
        _checkActivationsPeriodicallyCancellationToken.Dispose();
        _checkActivationsPeriodicallyCancellationToken = null;
    }

    protected override async Task<bool> ActivateStoredProductKey(
        bool invokeLicenseChangedEvent = true)
    {
        if (LicenseInformation.LicenseState != LicenseState.UNLICENSED)
        {
            return false;
        }

        _log.Info("Product Key check");

        // During the shutdown, the services are already disposed.
        if (Services == null)
        {
            return false;
        }

        var productKey = Services.LicenseRepositoryService!.GetProductKey();
        // Both null and empty keys count as no stored key.
        if (productKey == "" || productKey == null)
        {
            return false;
        }

        _log.Info("Product Key found");

        // The trial check is disabled here, so reactivating a saved key never begins a trial.
        var activated = await Activate(productKey, "", useEligibleForTrialCheck: false);
        if (!activated)
        {
            return false;
        }

        // Does nothing when Activate has already started the periodic check.
        BeginPeriodicalLicenseCheckIfNeeded();
        
        OnStoredProductKeyActivated();
        
        return true;

    }

    private void OnStoredProductKeyActivated()
    {
        _log.Info("Product Key found - valid");
        _log.Info("Activated.");

        // The event argument is always UNLICENSED, not the state after activation.
        InvokeLicenseChanged(new LicenseStateChangedEventArgs(LicenseState.UNLICENSED));
    }

    public async Task<bool> DevLicense()
    {
        // Uses usage license number 1 and trial license number 1000.
        return await DevLicenseWithLicenseNumbers(1, 1000);
    }

    public async Task<bool> DevLicenseWithLicenseNumbers(int usageLicenseNumber, int trialLicenseNumber)
    {
        // Periodic checks are stopped and conversion fields reset before the state test, so even a
        // false return leaves them changed.
        StopPeriodicalLicenseCheckIfNeeded();

        ConversionToFloatingLicenseEligibility = ConversionToFloatingLicense.CANNOT_VALIDATE;
        ConversionToFloatingLicenseFailureReason = ConversionToFloatingLicenseError.LICENSE_NOT_ON_HLM;

        if (LicenseInformation.LicenseState != LicenseState.UNLICENSED)
        {
            return false;
        }

        var now = DateTime.Now;

        _log.Info("Create dev license at: " + now); // DEV

        // Records the local creation time in settings.
        _settingsProvider.Set(DevLicenseActivationDateSettingKeyFullName, now);

        LicenseInformation.TrialDaysLeft = 0;
        LicenseInformation.LicenseState = LicenseState.GENUINE;

        LicenseInformation.UsageLicenseNumber = usageLicenseNumber;
        LicenseInformation.TrialLicenseNumber = trialLicenseNumber;

        // Replaces the cached license with one of zero activations and seats equal to the usage
        // number, so floating conversion is judged on those values.
        var hlmLicense = _hLMLicense = new HLMLicense();
        hlmLicense.Activations = 0;
        hlmLicense.Seats = usageLicenseNumber;

        ConversionToFloatingLicenseEligibility = GetConversionToFloatingLicense();
        if (ConversionToFloatingLicenseEligibility != ConversionToFloatingLicense.UNDEFINED_INVALID_NEEDS_REFRESH)
        {
            ConversionToFloatingLicenseFailureReason = ConversionToFloatingLicenseError.NONE;
        }

        InvokeLicenseChanged(new LicenseStateChangedEventArgs(LicenseInformation.LicenseState));
        
        return true;
    }

    private void StopPeriodicalLicenseCheckIfNeeded()
    {
        _checkActivationsPeriodicallyCancellationToken?.Cancel();
        _checkActivationsPeriodicallyCancellationToken = null;
        // Clearing the flag lets BeginPeriodicalLicenseCheckIfNeeded start a new check later.
        _periodicalLicenseCheckInitialized = false;
    }

    private async Task LoadLicenseInformationFromLibrary()
    {
        // Update all LicenseInformationFields
        LicenseInformation.UsageLicContactUserEmail = _turboActivate!.UsageLicData.ContactUserEmail;
        LicenseInformation.TrialContactUserEmail = _turboActivate.TrialLicData.ContactUserEmail;

        LicenseInformation.UsageLicenseNumber = _turboActivate.UsageLicData.LicenseNumber;
        LicenseInformation.TrialLicenseNumber = _turboActivate.TrialLicData.LicenseNumber;

        LicenseInformation.UsageLicEmailOptOut = _turboActivate.UsageLicData.EmailOptOut;
        LicenseInformation.TrialLicEmailOptOut = _turboActivate.TrialLicData.EmailOptOut;

        LicenseInformation.UsageLicContactWebPage = _turboActivate.UsageLicData.ContactWebPage;
        LicenseInformation.TrialLicContactWebPage = _turboActivate.TrialLicData.ContactWebPage;

        LicenseInformation.UsageLicCompanyName = _turboActivate.UsageLicData.UserCompany;
        LicenseInformation.TrialLicCompanyName = _turboActivate.TrialLicData.UserCompany;

        LicenseInformation.UsageLicExtraData = _turboActivate.UsageLicData.ExtraDataAsXml.ToJson();
        LicenseInformation.TrialLicExtraData = _turboActivate.TrialLicData.ExtraDataAsXml.ToJson();

        LicenseInformation.UsageLicServerSyncDate = _turboActivate.UsageLicData.ServerSyncDate;
        LicenseInformation.TrialLicServerSyncDate = _turboActivate.TrialLicData.ServerSyncDate;

        LicenseInformation.UsageLicFeatures = _turboActivate.UsageLicData.Features;
        LicenseInformation.TrialLicFeatures = _turboActivate.TrialLicData.Features;

        LicenseInformation.TrialDaysLeft = _turboActivate.TrialDaysLeft();
        // Overwrites any Activated value set earlier, for example by a soft activation, with the
        // library's answer.
        LicenseInformation.Activated = _turboActivate.IsActivated();

        ConversionToFloatingLicenseEligibility = GetConversionToFloatingLicense();
        // A valid eligibility clears the failure reason; a genuine license with no cached license
        // record is reported as a license manager API error, and any other case keeps the previous
        // reason.
        if (ConversionToFloatingLicenseEligibility !=
            ConversionToFloatingLicense.UNDEFINED_INVALID_NEEDS_REFRESH)
        {
            ConversionToFloatingLicenseFailureReason = ConversionToFloatingLicenseError.NONE;
        }
        else if (LicenseInformation.LicenseState == LicenseState.GENUINE && _hLMLicense == null)
        {
            ConversionToFloatingLicenseFailureReason = ConversionToFloatingLicenseError.LICENSES_MANAGER_API_ERROR;
        }
    }

    public void ForceSyncFromServer()
    {
        // No sync flags are passed to the library.
        _turboActivate!.ForceSyncFromServer(ServerSyncFlags.Empty);
    }

    private void DeactivateCore()
    {
        // Stops the periodic check before deactivating, so no scheduled check runs against the
        // library afterwards.
        if(_checkActivationsPeriodicallyCancellationToken is not null)
        {
            CheckActivationsPeriodically();
        }

        // false keeps the library's data files.
        _turboActivate!.Deactivate(false);
    }
}
