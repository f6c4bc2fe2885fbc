using System;
using System.Linq;
using System.Threading.Tasks;
using wyDay.TurboActivate;
using log4net;

using FenleNex.Win.SharedDependencies.LicenseController.Configurations;
using FenleNex.Win.SharedDependencies.LicenseController.Extensions;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.RequestsResponse;
using FenleNex.Win.SharedDependencies.LicenseController.Utils;
using System.Runtime.CompilerServices;
using Sentry;
using FenleNex.UpdateController.Framework;
using FenleNex.LicenseController.Framework;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    partial class TurboActivateManager : TurboManagerBase, ITurboActivate
    {
        #region override methods
        protected override async Task ActivateRemoteFloating()
        {
            // A user key that is set, not the default, and different from the key the activator
            // holds takes priority: the product is reactivated with it and the floating steps are
            // skipped.
            if (!String.IsNullOrEmpty(CurrentLicense.Key)
               && !CurrentLicense.Key.Equals(Constants.DEFAULT_KEY)
               && !String.Equals(CurrentLicense.Key, myActivator.GetIProductKey().Key))
            {
                await ReactivateWithNewLicense(CurrentLicense);
                return;
            }

            // The buy-now demo path replaces floating activation entirely.
            if (IsBuyNowDemo)
            {
                await ActivateBuyNow();
                return;
            }
            // The floating demo start is awaited first so the remote activation runs against it.
            await StartActivateFloatingAuthDemo();
            await ProcessRemoteFloatingActivation();
        }

        // registers the product with the license provided by the user
        private async Task ActivateLicenseKey()
        {
            await ReactivateWithNewLicense(CurrentLicense);

        }

        private bool _isCheckingLicenseWithLock = false;
        // checks the current license state then notifes the app of the result
        public override void CheckLicense(bool isNotifyDelegate = false, bool acquireLock = false)
        {
            // A check started with acquireLock blocks new calls until it finishes; calls made
            // without the lock never block others, and skipped calls are dropped rather than
            // queued.
            if (!_isCheckingLicenseWithLock)
            {
                // Started without awaiting, so exceptions and completion are not seen by the
                // caller; the result reaches the app only through OnCheckLicenseCompleted.
                CheckLicenseWithLock(isNotifyDelegate, acquireLock).FireAndForget();
            }
        }

        // checks the current license state then notifes the app of the result
        private async Task CheckLicenseWithLock(bool isNotifyDelegate = false, bool acquireLock = false, bool isCheckLicenseWithLockWithGracePeriod = false)
        {
            try
            {
                // The flag is set only for a locked call and cleared in the finally block under
                // the same condition, so an unlocked call never clears a lock held by another.
                if (acquireLock)
                    _isCheckingLicenseWithLock = true;


                // Stays UKNOWN when an exception path does not assign a state, and that value is
                // still passed to CheckLicenseHelper.
                var licenseState = LicenseState.UKNOWN;
                await ProcessLicenseFields(true);
                // Returns whether your app is genuinely activated or not.
                // isGenuine will be one of the following:
                //
                // IsGenuineResult.Genuine  - ie, It's genuine!
                //                            Result of either:
                //                              - Feature is already enabled.
                //                              - Server was just contacted and validated that the activation is still genuine.
                //
                // IsGenuineResult.Trial    - ie, Trial (or a "take it for a test drive")
                //                            Result of either:
                //                              - Trial is already enabled.
                //                              - Server validated that the trial is still valid (by contacting the server).
                //
                // IsGenuineResult.NotGenuine    - ie, Not Genuine at all. No activation found.
                //
                // IsGenuineResult.NotActivated  - ie, Has not been activated yet. Nothing really enabled yet.
                //
                //
                // IsGenuineResult.InternetError   - ie, Internet Error.
                //                                   App won't be considered genuine until isGenuine contacts the Web Service.
                //
                // IsGenuineResult.ExpiredTrial    - ie, Trial has expired.
                //
                // IsGenuineResult.FeatureNotIncluded (pro only) - ie, Additional features (not included in product key)
                //                                                        Result of either:
                //                                                          - Additional features already enabled
                //                                                          - Server was just contacted and validated that the activation is still genuine.
                //
                // IsGenuineResult.InvalidProductFile    - ie, The product file is invalid.
                //
                // IsGenuineResult.OldActivationData     - ie, The activation data is from an older incompatible version
                try
                {
                    // Genuine or genuine with category feature
                    var result = await myActivator.IsGenuineAsync(new TimeSpan(0, 0, TurboActivateTimeOut), true);
                    // final check to see if the version downloaded is not a trial
                    if (myActivator.IsGenuineWithCategoryFeature(2) && (result == IsGenuineResult.Trial || result == IsGenuineResult.ExpiredTrial))
                    {
                        // A trial result on a build that carries category feature 2 is logged,
                        // deactivated, and sent through the buy-now loop before the remaining
                        // checks run.
                        LicenseParser.EventLogger.Log(ComputerLockEventType.TrialKeyDetectedInFullVersion, string.Empty);
                        myActivator.Deactivate();
                        await BuyNowAndActivateLoop();
                    }

                    // The flag is reset on every check, so each of the three stores below runs
                    // only while the earlier ones returned false; the first store that succeeds
                    // skips the rest.
                    _trialFileLocationStored = false;
                    if ((result == IsGenuineResult.Trial || result == IsGenuineResult.ExpiredTrial) && IsHasPaperTrailLicense)
                    {
                        _trialFileLocationStored = _trialFileLocationStored ? true : myActivator.StoreTrialData(myActivator.GetIProductKey().Key, myActivator.GetSoftwareVersion());
                        // Save date trial starts in .data file
                        _trialFileLocationStored = _trialFileLocationStored ? true : myPaperTrail.Save(DateTime.Now, myActivator.GetSoftwareVersion());
                        _trialFileLocationStored = _trialFileLocationStored ? true : CurrentLicense.StoreLastFewComputerOrVMHardwareIDsGeneratedThisDay(CL_LicenseLockConstants.UsePipeV2, true);
                    }

                    // Check for subscription warning
                    await _subscriptionAndVersionManager.CheckForSubscriptionLicensingNotification();
                    // A subscription notice that forces demo mode overrides the provider's
                    // verdict, so even a genuine activation falls into the trial branch below.
                    if (_subscriptionAndVersionManager.IsSubscriptionLicensingNotificationForceDemoMode())
                        result = IsGenuineResult.Trial;

                    // Check for version notifications
                    _subscriptionAndVersionManager.CheckForVersionLicensingNotification();

                    if (result == IsGenuineResult.Genuine || result == IsGenuineResult.InternetError
                        || result == IsGenuineResult.GenuineGracePeriod)
                    {
                        licenseState = LicenseParser.ValidateLicenseContainingCurrentVersion();
                        // The latest-version check runs only when the first check did not already
                        // find the downloaded product out of date, and its result replaces the
                        // first.
                        if (licenseState != LicenseState.LICENSE_PRODUCT_DOWNLOADED_IS_NOT_CURRENT)
                            licenseState = LicenseParser.ValidateLatestVersionHasCurrentVersion();
                        // Error messages for a major subscription problem are shown only for a
                        // fully genuine result, not for internet errors or grace periods.
                        if (result == IsGenuineResult.Genuine &&
                            _subscriptionAndVersionManager.IsHugeSubscriptionIssue)
                            _subscriptionAndVersionManager
                                .OutputSubscriptionAndVersionErrorMessagesFromManualRefresh();
                        LicenseParser.EventLogger.Log(ComputerLockEventType.LicenseGenuine, string.Empty);

                        // Update and subscription checks run only when the caller did not ask for
                        // delegate notification, and both run silently and only if required.
                        if (!isNotifyDelegate)
                        {
                            // Check for update.
                            await UpdateController.CheckForUpdateProcess(false, onlyIfRequired: true, isSilent: true);
                            await SubscriptionManager.CheckForSubscriptionExpiredProcess(sendLogs: false, onlyIfRequired: true, isSilent: true);
                        }
                    }
                    else if (result == IsGenuineResult.TrialGracePeriod ||
                             result == IsGenuineResult.ExpiredTrialGracePeriod)
                    {
                        // Trial grace results are reported as genuine with grace period and logged
                        // as genuine, not as trial.
                        licenseState = LicenseState.LICENSE_GENUIINE_WITH_GRACE_PERIOD;
                        LicenseParser.EventLogger.Log(ComputerLockEventType.LicenseGenuine, string.Empty);
                        if (!isNotifyDelegate)
                        {
                            // Check for update.
                            await UpdateController.CheckForUpdateProcess(false, onlyIfRequired: true, isSilent: true);
                            await SubscriptionManager.CheckForSubscriptionExpiredProcess(sendLogs: false, onlyIfRequired: true, isSilent: true);
                        }
                    }
                    else if (result == IsGenuineResult.Trial || result == IsGenuineResult.ExpiredTrial)
                    {
                        licenseState = LicenseState.LICENSE_TRIAL;
                        LicenseParser.EventLogger.Log(ComputerLockEventType.Trial, string.Empty);
                    }
                    else if (result == IsGenuineResult.NotGenuineGracePeriod)
                        licenseState = LicenseState.LICENSE_NOT_GENUIINE_GRACE_PERIOD;
                    else if (result == IsGenuineResult.NotGenuine ||
                             result == IsGenuineResult.FeatureNotIncluded ||
                             result == IsGenuineResult.InvalidProductFile ||
                             result == IsGenuineResult.OldActivationData ||
                             result == IsGenuineResult.NotActivated)
                    {
                        // For these results the state is expired only when the parse data was
                        // stored; if storing fails, the user gets the not-genuine grace state
                        // instead of being locked out.
                        licenseState = StoreParseData(ComputerLockEventType.Expired, ReachabilityUtil.IsNetworkReachableTo()) == true ?
                            LicenseState.LICENSE_EXPIRED :
                            LicenseState.LICENSE_NOT_GENUIINE_GRACE_PERIOD;
                    }
                }
                catch (Exception e)
                {
                    log.Debug(e.Message);
                    string strExceptionType = e.GetType().ToString();
                    if (e is TurboActivateException || e is TurboGeniuneBaseException)
                    {
                        // The cast assumes the caught exception is a TurboActivateException; its
                        // result code picks between a fresh-install path and the internet-error
                        // path below.
                        var eInfo = (TurboActivateException)e;
                        log.Debug(eInfo.ExceptionInfo);
                        log.Debug(eInfo.ExceptionResult);
                        log.Debug(eInfo.NativeErrorCode);
                        switch (eInfo.ExceptionResult)
                        {
                            case DataStoreResult.DSR_INVALID_PRODUCT_FILE_SIGNATURE_VERIFICATION:
                            case DataStoreResult.DSR_INVALID_PRODUCT_FILE:
                            case DataStoreResult.DSR_INVALID_PRODUCT_FILE_HWID_MISSING:
                                {
                                    // An invalid or unverifiable product file starts a fresh
                                    // install only when the stored state is not Activated; either
                                    // way the method returns early, so no result is reported and
                                    // the finally block still runs.
                                    if (TurboActivateConfigurations.LicenseState != TurboActivateLicenseStates.Activated)
                                        FreshInstall(ComputerLockEventType.FreshInstall, ReachabilityUtil.IsNetworkReachableTo());
                                    return;
                                }
                        }

                        // Send internet error stats to server
                        if (!(e is TurboActivateException ta && ta.ExceptionResult is DataStoreResult.DSR_OLD_ACT_DATA or DataStoreResult.DSR_INVALID_PRODUCT_FILE))
                        {
                            // Any other activation failure on a machine that was never activated
                            // is treated as a fresh install and ends the check without reporting a
                            // state.
                            if (TurboActivateConfigurations.LicenseState != TurboActivateLicenseStates.Activated)
                            {
                                FreshInstall(ComputerLockEventType.FreshInstall, ReachabilityUtil.IsNetworkReachableTo());
                                return;
                            }
                            // On an activated machine an internet problem becomes the not-genuine
                            // grace state only if the parse data was stored; otherwise the state
                            // stays as it was, which is UKNOWN unless set before the exception.
                            licenseState = StoreParseData(ComputerLockEventType.InternetConnectionIssue, ReachabilityUtil.IsNetworkReachableTo()) == true ?
                                LicenseState.LICENSE_NOT_GENUIINE_GRACE_PERIOD :
                                licenseState;
                        }
                    }
                    else
                    {
                        // Other non-categorized exceptions

                        log.Debug("Caught exception in TurboActivate activation: " + e.ToString());
                    }
                    log.Debug(e.StackTrace);
                }

                // Retrieves the value of a custom customerEmail from the product key file.
                // 1 = email, 2 = MachineHash, 3 = TrialHash
                MyEmailFromKeyFile = myActivator.GetProductKeyExtendedProperty(1);

                // Cleared before CheckLicenseHelper so a message from an earlier check is not
                // reported again.
                alertMessage = null;
                bool _shouldDowngrade = false;
                log.Debug("CheckLicenseWithLock");

                log.Debug("CheckLicenseWithLock:GetProductKeyExtendedProperty");


                // The paper-trail date is refreshed only when both objects exist; otherwise the
                // previous value is kept.
                if (myPaperTrail != null && LicenseParser != null)
                {
                    MyPaperTrail = myPaperTrail.RetrieveDateInPaperTrial();
                }

                log.Debug("CheckLicenseWithLock:MyPaperTrail");

                // Both branches make the same calls; the grace-period variant only returns at
                // once.
                if (isCheckLicenseWithLockWithGracePeriod)
                {
                    licenseState = CheckLicenseHelper(licenseState, ref _shouldDowngrade, ref alertMessage);
                    OnCheckLicenseCompleted(licenseState, alertMessage, _shouldDowngrade);
                    return;
                }
                else
                {
                    licenseState = CheckLicenseHelper(licenseState, ref _shouldDowngrade, ref alertMessage);
                    OnCheckLicenseCompleted(licenseState, alertMessage, _shouldDowngrade);

                }
            }
            finally
            {

                if (acquireLock)
                    _isCheckingLicenseWithLock = false;
                // Cleared on every exit, including the early returns from the exception handler.
                LicenseParser.IsCheckingLicense = false;

                // check remote floating network or local network with remote floating server it / it fix the desync licesense hardwareid issue with machine
                if (_activateRemoteFloating)
                {
                    log.Info("Running ProcessRemoteFloatingActivation...");
                    await ProcessRemoteFloatingActivation();
                    _activateRemoteFloating = false;
                }
            }
        }

        public override async Task CheckLicenseDelay()
        {
            // Without a paper trail or parser nothing is checked, not even the license.
            if (myPaperTrail == null || LicenseParser == null)
            {
                return;
            }
            MyPaperTrail = myPaperTrail.RetrieveDateInPaperTrial();

            // Calls CheckLicense after a short delay
            await Task.Delay(5);
            CheckLicense(false);
        }
        #endregion
    }
}
