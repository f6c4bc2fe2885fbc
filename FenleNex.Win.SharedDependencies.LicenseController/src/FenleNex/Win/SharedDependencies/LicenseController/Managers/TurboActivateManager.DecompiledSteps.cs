/*
 * Static step methods that carry out pieces of the TurboActivateManager licensing logic, each
 * taking the manager plus three ref integers that steer control. A step performs one small action,
 * then either writes a block number to nextBlock to name what follows or writes exitKind (and
 * sometimes leaveBlock) to stop. The steps fall into a few groups: lock-free add and remove of
 * deactivation handlers on the ea field through CompareExchange, launchers that seed an async
 * state machine with the manager and arguments and start it, setters that pick a LicenseState, and
 * branch selectors that turn a flag or enum into one of two neighbouring block numbers. Values
 * pass between steps through ref parameters such as current, expected, result or licenseState.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sentry;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    /// <summary>
    /// Class to manager for TurboActivate.dll  
    /// </summary>
    internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
    {
        /// <summary>
        /// Reads the ea delegate, removes handler with Delegate.Remove, and publishes the result
        /// only if ea still holds the value that was read. CompareExchange returns what the field
        /// held. When that is the same reference as expected, the swap took effect and control goes
        /// to 173. Otherwise another thread changed ea in between, so 172 is chosen, and current
        /// already holds the newer delegate. Removing a handler that is not in the list leaves the
        /// delegate unchanged, and removing the only one yields null.
        /// </summary>
        private static void RemoveDeactivationHandlerStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref EventHandler<DeactivationEventArgs> current, ref EventHandler<DeactivationEventArgs> expected, ref EventHandler<DeactivationEventArgs> updated, TurboActivateManager manager, EventHandler<DeactivationEventArgs> handler)
        {
            current = manager.ea;
            expected = current;
            updated = (EventHandler<DeactivationEventArgs>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange(ref manager.ea, updated, expected);
            // ReferenceEquals is used because delegate equality compares invocation lists, while a
            // successful exchange means the very instance read earlier was still stored.
            nextBlock = ReferenceEquals(current, expected) ? 173 : 172;
        }

        /// <summary>
        /// Routes control to block 161 after a TurboActivateException; the exception, message and
        /// state are not inspected here.
        /// </summary>
        private static void HandleTurboActivateExceptionStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref string message, ref object state, TurboActivateManager manager, wyDay.TurboActivate.TurboActivateException exception)
        {
            nextBlock = 161;
        }

        /// <summary>
        /// Creates the builder, stores the manager and the fetch flag, sets the state field to -1
        /// and calls Start. Start runs the machine synchronously on the calling thread up to its
        /// first incomplete await. Every field must be written before Start, because execution
        /// begins with whatever the fields hold at that moment. The Task read afterwards completes
        /// when the machine finishes and may already be complete.
        /// </summary>
        private static Task<bool> StartRefreshLicenseAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref bc stateMachine, TurboActivateManager manager, bool fetch)
        {
            stateMachine.mb = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.mc = manager;
            stateMachine.fetch = fetch;
            stateMachine.ma = -1;
            stateMachine.mb.Start<bc>(ref stateMachine);
            Task<bool> task = stateMachine.mb.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// A HARD deactivation selects block 199 and any other DeactivationType selects 200.
        /// RaiseDeactivationEventStep ends with the same choice, so both paths meet at the same
        /// pair of blocks.
        /// </summary>
        private static void SelectDeactivationBranchStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, ref TimeSpan delay, TurboActivateManager manager, DeactivationType deactivationType)
        {
            int offset;
            if (deactivationType == DeactivationType.HARD)
            {
                offset = 0;
            }
            else
            {
                offset = 1;
            }
            nextBlock = offset + 199;
        }

        /// <summary>
        /// Seeds ay with the manager and the device string, then starts it with the same builder
        /// sequence as the other launchers.
        /// </summary>
        private static Task<bool> StartDeviceRequestAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref ay stateMachine, TurboActivateManager manager, string device)
        {
            stateMachine.lk = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.ll = manager;
            stateMachine.device = device;
            stateMachine.lj = -1;
            stateMachine.lk.Start<ay>(ref stateMachine);
            Task<bool> task = stateMachine.lk.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Seeds bg with the manager, email, first name and last name before Start; the three
        /// strings are stored as given, with no null or empty check in this step.
        /// </summary>
        private static Task<bool> StartTrialRegistrationAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref bg stateMachine, TurboActivateManager manager, string email, string firstName, string lastName)
        {
            stateMachine.ms = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.mt = manager;
            stateMachine.email = email;
            stateMachine.firstName = firstName;
            stateMachine.lastName = lastName;
            stateMachine.mr = -1;
            stateMachine.ms.Start<bg>(ref stateMachine);
            Task<bool> task = stateMachine.ms.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Sets UNLICENSED and leaves with exitKind 5 and leaveBlock 125, the same exit pair that
        /// LeaveStateSelectionStep writes, instead of continuing through nextBlock as the other
        /// state setters do.
        /// </summary>
        private static void SetUnlicensedStateStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            licenseState = LicenseState.UNLICENSED;
            exitKind = 5;
            leaveBlock = 125;
        }

        /// <summary>
        /// Sets OUT_OF_GRACE_PERIOD and continues at 131, a different block from the 121 reached by
        /// the trial-expired and deactivated setters.
        /// </summary>
        private static void SetOutOfGracePeriodStateStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            licenseState = LicenseState.OUT_OF_GRACE_PERIOD;
            nextBlock = 131;
        }

        /// <summary>
        /// Seeds ab with the manager and productKey and starts it; the returned task is already
        /// complete if the machine never reaches an incomplete await.
        /// </summary>
        private static Task<bool> StartActivateProductKeyAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref ab stateMachine, TurboActivateManager manager, string productKey)
        {
            stateMachine.gx = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.gy = manager;
            stateMachine.productKey = productKey;
            stateMachine.gw = -1;
            stateMachine.gx.Start<ab>(ref stateMachine);
            Task<bool> task = stateMachine.gx.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Second attempt of the lock-free add. Here current holds the delegate that the failed
        /// CompareExchange found, so it becomes the new expected value and the combine is tried
        /// again on top of it. The step writes the same block numbers as
        /// AddDeactivationHandlerStep: 170 when the swap succeeded and 169 when another thread won
        /// the race again.
        /// </summary>
        private static void RetryAddDeactivationHandlerStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref EventHandler<DeactivationEventArgs> current, ref EventHandler<DeactivationEventArgs> expected, ref EventHandler<DeactivationEventArgs> updated, TurboActivateManager manager, EventHandler<DeactivationEventArgs> handler)
        {
            expected = current;
            updated = (EventHandler<DeactivationEventArgs>)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange(ref manager.ea, updated, expected);
            nextBlock = ReferenceEquals(current, expected) ? 170 : 169;
        }

        /// <summary>
        /// Reports whether the manager's _uuid appears in the license's AllowedDevices. A missing
        /// license and a null device list both make allowed null, and GetValueOrDefault turns null
        /// into false, so an unknown answer counts as not allowed while the ref allowed still
        /// carries the null. Example: AllowedDevices ["A1","B2"] with _uuid "B2" gives true, but
        /// "b2" gives false, because List.Contains compares strings ordinally.
        /// </summary>
        private static bool IsCurrentDeviceAllowedStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref bool? allowed, TurboActivateManager manager)
        {
            HLMLicense license = manager._hLMLicense;
            bool? result;
            if (license == null)
            {
                allowed = null;
                result = allowed;
            }
            else
            {
                List<string> allowedDevices = license.AllowedDevices;
                if (allowedDevices == null)
                {
                    allowed = null;
                    result = allowed;
                }
                else
                {
                    result = allowedDevices.Contains(manager._uuid);
                }
            }
            allowed = result;
            bool isAllowed = allowed.GetValueOrDefault();
            exitKind = 0;
            return isAllowed;
        }

        /// <summary>
        /// Returns whatever result already holds; readMeType, text, the argument buffer and the
        /// caught exception are not touched.
        /// </summary>
        private static string ReturnReadMeTextStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref string result, ref object state, ref string first, ref string second, ref string third, ref System.Runtime.CompilerServices.InlineArray4<object> arguments, ref Exception caughtException, ReadMeType readMeType, string text, TurboActivateManager manager)
        {
            string value = result;
            exitKind = 0;
            return value;
        }

        /// <summary>
        /// Seeds aq with only the manager and starts it; no other input is passed in.
        /// </summary>
        private static Task<bool> StartCheckLicenseAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref aq stateMachine, TurboActivateManager manager)
        {
            stateMachine.kd = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.ke = manager;
            stateMachine.kc = -1;
            stateMachine.kd.Start<aq>(ref stateMachine);
            Task<bool> task = stateMachine.kd.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Directs control to block 71 and returns null; result is not written in this step.
        /// </summary>
        private static string ReadMeTextFallbackStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref string result, ref object state, ref string first, ref string second, ref string third, ref System.Runtime.CompilerServices.InlineArray4<object> arguments, ref Exception caughtException, ReadMeType readMeType, string text, TurboActivateManager manager)
        {
            nextBlock = 71;
            string value = default(string);
            return value;
        }

        /// <summary>
        /// Copies the activation mode, LimeLM GUID, app name, version callback, check interval,
        /// grace days and floating flag onto the manager, then branches on _server. A null server
        /// goes to block 36 and any instance goes to 37. Because the assignments come first, both
        /// paths see the same configuration. The "is null" test is a plain reference check that no
        /// overloaded equality can change. additionalValue, settingsProvider and additionalOption
        /// are not stored here.
        /// </summary>
        private static void ApplyInitializationSettingsStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref wyDay.TurboActivate.TurboActivateException activationException, ref object state, TurboActivateManager manager, LicenseActivationMode activationMode, string limeLMGuid, string appName, Func<VersionInformation, DateTime?, string[], Task<VersionInformation>> getAllowedVersionInformation, int daysBetweenChecks, int graceDaysOnInetErr, bool remoteHLMFloatingEnabled, string additionalValue, ISettingsProvider settingsProvider, bool additionalOption)
        {
            manager.LicenseActivationMode = activationMode;
            manager._limeLMGUID = limeLMGuid;
            manager._appName = appName;
            manager._getAllowedVersionInformation = getAllowedVersionInformation;
            manager._daysBetweenChecks = daysBetweenChecks;
            manager._graceDaysOnInetErr = graceDaysOnInetErr;
            manager._remoteHLMFloatingEnabled = remoteHLMFloatingEnabled;
            int offset;
            if (manager._server is null)
            {
                offset = 0;
            }
            else
            {
                offset = 1;
            }
            nextBlock = offset + 36;
        }

        private static void FinishDeactivationHandlerStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref EventHandler<DeactivationEventArgs> current, ref EventHandler<DeactivationEventArgs> expected, ref EventHandler<DeactivationEventArgs> updated, TurboActivateManager manager, EventHandler<DeactivationEventArgs> handler)
        {
            exitKind = 0;
        }

        /// <summary>
        /// Sets _periodicalLicenseCheckInitialized and continues at block 78; neither interval nor
        /// the closure is read in this step.
        /// </summary>
        private static void MarkPeriodicalCheckInitializedStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref p closure, ref TaskCanceledException canceledException, ref object state, TimeSpan? interval, TurboActivateManager manager)
        {
            manager._periodicalLicenseCheckInitialized = true;
            nextBlock = 78;
        }

        /// <summary>
        /// Queues the closure's fk delegate on the thread pool with Task.Run, without awaiting or
        /// keeping the task, so the step returns at once while that work runs concurrently. It then
        /// leaves through exitKind 1 toward block 80.
        /// </summary>
        private static void StartPeriodicalCheckTaskStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref p closure, ref TaskCanceledException canceledException, ref object state, TimeSpan? interval, TurboActivateManager manager)
        {
            Task.Run(new Action(closure.fk));
            exitKind = 1;
            leaveBlock = 80;
        }

        /// <summary>
        /// Passes manager.ec to SentrySdk.ConfigureScope, which invokes that delegate with the
        /// current Sentry scope.
        /// </summary>
        private static void ConfigureSentryScopeStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            SentrySdk.ConfigureScope(new Action<Scope>(manager.ec));
            exitKind = 0;
        }

        /// <summary>
        /// Sets TRIALEXPIRED and continues at block 121, the block the deactivated setter also
        /// reaches.
        /// </summary>
        private static void SetTrialExpiredStateStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            licenseState = LicenseState.TRIALEXPIRED;
            nextBlock = 121;
        }

        /// <summary>
        /// Copies first into third and then into result, so all three refer to the same string, and
        /// returns it.
        /// </summary>
        private static string ReturnSourceTextStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, ref string result, ref string first, ref string second, ref string third, TurboActivateManager manager)
        {
            third = first;
            result = third;
            exitKind = 0;
            return result;
        }

        /// <summary>
        /// Returns true only for a positive _graceDaysOnInetErr: 3 gives true, while 0 or a
        /// negative count gives false. It writes exitKind 4, where the other value-returning steps
        /// that set exitKind use 0.
        /// </summary>
        private static bool HasGraceDaysOnInternetErrorStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            bool hasGraceDays = manager._graceDaysOnInetErr > 0;
            exitKind = 4;
            return hasGraceDays;
        }

        /// <summary>
        /// Returns result as it stands; first, second and third are not read.
        /// </summary>
        private static string ReturnResultTextStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, ref string result, ref string first, ref string second, ref string third, TurboActivateManager manager)
        {
            string value = result;
            exitKind = 0;
            return value;
        }

        /// <summary>
        /// Dereferences _hLMLicense without a null check, so a loaded license is a precondition
        /// here. HasActivationsStep and IsCurrentDeviceAllowedStep, by contrast, handle null as
        /// false. A pro license selects block 188 and any other selects 189. The returned value is
        /// default(ConversionToFloatingLicense), and the choice is carried by nextBlock.
        /// </summary>
        private static ConversionToFloatingLicense SelectConversionBranchStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            int offset;
            if (manager._hLMLicense.IsProLicense)
            {
                offset = 0;
            }
            else
            {
                offset = 1;
            }
            nextBlock = offset + 188;
            ConversionToFloatingLicense conversion = default(ConversionToFloatingLicense);
            return conversion;
        }

        /// <summary>
        /// Makes result equal third and returns it; ReturnDetailTextStep performs the same
        /// assignment.
        /// </summary>
        private static string ReturnMessageTextStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, ref string result, ref string first, ref string second, ref string third, TurboActivateManager manager)
        {
            result = third;
            exitKind = 0;
            return result;
        }

        /// <summary>
        /// Seeds al with the manager and both flags before Start; eraseProductKey and acquireLock
        /// are fixed at launch and cannot change for this run of the machine.
        /// </summary>
        private static Task<bool> StartDeactivateAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref al stateMachine, TurboActivateManager manager, bool eraseProductKey, bool acquireLock)
        {
            stateMachine.je = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.jf = manager;
            stateMachine.eraseProductKey = eraseProductKey;
            stateMachine.acquireLock = acquireLock;
            stateMachine.jd = -1;
            stateMachine.je.Start<al>(ref stateMachine);
            Task<bool> task = stateMachine.je.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Calls CancelCheckActivationsPeriodically first and only then stores a new
        /// CancellationTokenSource, so the cancel call runs while the field still holds the
        /// previous source. It then queues the closure's em delegate with Task.Run, without
        /// awaiting it, and leaves through exitKind 6 toward block 216. The days argument is not
        /// read in this step.
        /// </summary>
        private static void RestartCheckActivationsPeriodicallyStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref i closure, ref TaskCanceledException canceledException, ref object state, TurboActivateManager manager, int days)
        {
            manager.CancelCheckActivationsPeriodically();
            manager._checkActivationsPeriodicallyCancellationToken = new CancellationTokenSource();
            Task.Run(new Action(closure.em));
            exitKind = 6;
            leaveBlock = 216;
        }

        /// <summary>
        /// Copies eb into a local before the null check, so a handler removed on another thread
        /// between the check and the call cannot cause a null invocation. With no subscribers
        /// nothing is raised. Handlers run synchronously, so an exception from one propagates out
        /// of this step.
        /// </summary>
        private static void RaiseSecondDeactivationEventStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager, DeactivationType deactivationType)
        {
            EventHandler<DeactivationEventArgs> handler = manager.eb;
            if (handler == null)
            {
                exitKind = 0;
                return;
            }
            handler(manager, new DeactivationEventArgs(deactivationType));
            exitKind = 0;
        }

        private static void ExitStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            exitKind = 0;
        }

        private static string ReturnDetailTextStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, ref string result, ref string first, ref string second, ref string third, TurboActivateManager manager)
        {
            result = third;
            exitKind = 0;
            return result;
        }

        /// <summary>
        /// Raises the license-changed notification through OnLicenseChangedEvent; text and state
        /// are not read here.
        /// </summary>
        private static void NotifyLicenseChangedStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, TurboActivateManager manager, string text)
        {
            manager.OnLicenseChangedEvent();
            exitKind = 0;
        }

        /// <summary>
        /// Uses the non-generic AsyncTaskMethodBuilder, so the returned Task reports completion and
        /// exceptions but no value.
        /// </summary>
        private static Task StartCheckActivationsAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref an stateMachine, TurboActivateManager manager)
        {
            stateMachine.jp = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.jq = manager;
            stateMachine.jo = -1;
            stateMachine.jp.Start<an>(ref stateMachine);
            Task task = stateMachine.jp.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Produces ConversionToFloatingLicense by casting the integer 1;
        /// ReturnSecondConversionStep casts 2. Such casts succeed even if the enum declares no
        /// member with that value.
        /// </summary>
        private static ConversionToFloatingLicense ReturnFirstConversionStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            int conversion = 1;
            exitKind = 0;
            return (ConversionToFloatingLicense)conversion;
        }

        /// <summary>
        /// Seeds bd with only the manager and starts it, returning its Task&lt;bool&gt;.
        /// </summary>
        private static Task<bool> StartVerifyLicenseAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref bd stateMachine, TurboActivateManager manager)
        {
            stateMachine.mg = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.mh = manager;
            stateMachine.mf = -1;
            stateMachine.mg.Start<bd>(ref stateMachine);
            Task<bool> task = stateMachine.mg.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Seeds av with only the manager; like StartCheckActivationsAsync, it returns a Task that
        /// carries no value.
        /// </summary>
        private static Task StartUpdateLicenseInformationAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref av stateMachine, TurboActivateManager manager)
        {
            stateMachine.kx = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.ky = manager;
            stateMachine.kw = -1;
            stateMachine.kx.Start<av>(ref stateMachine);
            Task task = stateMachine.kx.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Seeds z with the manager and productKey and starts it.
        /// </summary>
        private static Task<bool> StartCheckProductKeyAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref z stateMachine, TurboActivateManager manager, string productKey)
        {
            stateMachine.go = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.gp = manager;
            stateMachine.productKey = productKey;
            stateMachine.gn = -1;
            stateMachine.go.Start<z>(ref stateMachine);
            Task<bool> task = stateMachine.go.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// First attempt of the lock-free add: it reads ea, appends handler with Delegate.Combine,
        /// and publishes only if ea was not changed meanwhile. Combining onto null yields handler
        /// itself. Adding the same handler twice gives two entries, each invoked on raise. Success
        /// selects 170. A lost race selects 169 with current holding the other thread's delegate,
        /// which RetryAddDeactivationHandlerStep uses as its expected value.
        /// </summary>
        private static void AddDeactivationHandlerStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref EventHandler<DeactivationEventArgs> current, ref EventHandler<DeactivationEventArgs> expected, ref EventHandler<DeactivationEventArgs> updated, TurboActivateManager manager, EventHandler<DeactivationEventArgs> handler)
        {
            current = manager.ea;
            expected = current;
            updated = (EventHandler<DeactivationEventArgs>)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange(ref manager.ea, updated, expected);
            nextBlock = ReferenceEquals(current, expected) ? 170 : 169;
        }

        /// <summary>
        /// Subscribes TurboActivate_TrialChange on the static _turboActivate and records
        /// _trialCallbackSubscription. The += adds another subscription each time this step runs.
        /// Afterwards, a trial with days left (for example 5) goes to block 116, while 0 or fewer
        /// go to 118.
        /// </summary>
        private static void SubscribeTrialChangeStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            _turboActivate.TrialChange += manager.TurboActivate_TrialChange;
            manager._trialCallbackSubscription = true;
            nextBlock = manager.LicenseInformation.TrialDaysLeft > 0 ? 116 : 118;
        }

        /// <summary>
        /// Uses AsyncVoidMethodBuilder, so no task comes back; callers cannot await the periodic
        /// check or observe its exceptions through a task.
        /// </summary>
        private static void StartPeriodicCheckStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref ag stateMachine, TurboActivateManager manager, TimeSpan interval)
        {
            stateMachine.hu = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.hv = manager;
            stateMachine.interval = interval;
            stateMachine.ht = -1;
            stateMachine.hu.Start<ag>(ref stateMachine);
            exitKind = 0;
        }

        /// <summary>
        /// Seeds aw with the manager and the online flag and returns a Task without a value.
        /// </summary>
        private static Task StartUpdateStateAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref aw stateMachine, TurboActivateManager manager, bool online)
        {
            stateMachine.lb = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.lc = manager;
            stateMachine.online = online;
            stateMachine.la = -1;
            stateMachine.lb.Start<aw>(ref stateMachine);
            Task task = stateMachine.lb.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// A true firstCondition gives block 130 and a false one gives 128; secondCondition is not
        /// read.
        /// </summary>
        private static void SelectActivationBranchStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            nextBlock = (firstCondition ? 1 : 0) * 2 + 128;
        }

        /// <summary>
        /// Passes path straight to FileFolderHelper.ShowFileInWindowsDefaultApplication with no
        /// check of its own; SelectPathBranchStep is where a null path is branched on.
        /// </summary>
        private static void OpenFileInDefaultApplicationStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, string path)
        {
            FileFolderHelper.ShowFileInWindowsDefaultApplication(path);
            exitKind = 0;
        }

        private static ConversionToFloatingLicense ReturnSecondConversionStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            int conversion = 2;
            exitKind = 0;
            return (ConversionToFloatingLicense)conversion;
        }

        /// <summary>
        /// Sets TRIALREQUESTED and continues at block 106.
        /// </summary>
        private static void SetTrialRequestedStateStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            licenseState = LicenseState.TRIALREQUESTED;
            nextBlock = 106;
        }

        /// <summary>
        /// Leaves with exitKind 5 and leaveBlock 125 without assigning licenseState, so the value
        /// an earlier step stored is kept.
        /// </summary>
        private static void LeaveStateSelectionStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            exitKind = 5;
            leaveBlock = 125;
        }

        /// <summary>
        /// A true systemWide selects block 5 and false selects 4. The returned flags are
        /// default(TA_Flags), and the choice is carried by nextBlock.
        /// </summary>
        private static wyDay.TurboActivate.TA_Flags SelectActivationFlagsStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, bool systemWide)
        {
            nextBlock = (systemWide ? 1 : 0) + 4;
            wyDay.TurboActivate.TA_Flags flags = default(wyDay.TurboActivate.TA_Flags);
            return flags;
        }

        /// <summary>
        /// Seeds bb with the fields dictionary. Only the reference is stored, so later changes the
        /// caller makes to that dictionary are visible to the machine.
        /// </summary>
        private static Task<bool> StartSendFieldsAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref bb stateMachine, TurboActivateManager manager, Dictionary<string, string> fields)
        {
            stateMachine.lx = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.ly = manager;
            stateMachine.fields = fields;
            stateMachine.lw = -1;
            stateMachine.lx.Start<bb>(ref stateMachine);
            Task<bool> task = stateMachine.lx.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Seeds au with the manager and processingStoredLicense and starts it.
        /// </summary>
        private static Task StartProcessLicenseAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref au stateMachine, TurboActivateManager manager, bool processingStoredLicense)
        {
            stateMachine.ks = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.kt = manager;
            stateMachine.processingStoredLicense = processingStoredLicense;
            stateMachine.kr = -1;
            stateMachine.ks.Start<au>(ref stateMachine);
            Task task = stateMachine.ks.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// HARD selects block 201 and any other type selects 202; delay and state are not read.
        /// </summary>
        private static void SelectDeactivationFollowUpStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, ref TimeSpan delay, TurboActivateManager manager, DeactivationType deactivationType)
        {
            nextBlock = deactivationType == DeactivationType.HARD ? 201 : 202;
        }

        /// <summary>
        /// Works like StartPeriodicCheckStep but also hands over cts, so the machine has a token
        /// source to watch. It uses the same async void builder, so no task is returned.
        /// </summary>
        private static void StartCancellablePeriodicCheckStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref ae stateMachine, TurboActivateManager manager, TimeSpan interval, CancellationTokenSource cts)
        {
            stateMachine.hj = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.hk = manager;
            stateMachine.interval = interval;
            stateMachine.cts = cts;
            stateMachine.hi = -1;
            stateMachine.hj.Start<ae>(ref stateMachine);
            exitKind = 0;
        }

        /// <summary>
        /// A non-null path, including an empty string, goes to block 54; only null goes to 55.
        /// </summary>
        private static void SelectPathBranchStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, string path)
        {
            int offset;
            if (path != null)
            {
                offset = 0;
            }
            else
            {
                offset = 1;
            }
            nextBlock = offset + 54;
        }

        /// <summary>
        /// Seeds bf with the manager, model and device strings and starts it.
        /// </summary>
        private static Task<bool> StartRegisterDeviceModelAsync(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref bf stateMachine, TurboActivateManager manager, string model, string device)
        {
            stateMachine.mo = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.mp = manager;
            stateMachine.model = model;
            stateMachine.device = device;
            stateMachine.mn = -1;
            stateMachine.mo.Start<bf>(ref stateMachine);
            Task<bool> task = stateMachine.mo.Task;
            exitKind = 0;
            return task;
        }

        /// <summary>
        /// Returns false for a missing license, so "no license loaded" and "license without
        /// activations" look the same to the caller.
        /// </summary>
        private static bool HasActivationsStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            HLMLicense license = manager._hLMLicense;
            if (license == null)
            {
                bool noActivations = false;
                exitKind = 0;
                return noActivations;
            }
            bool hasActivations = license.HasActivations;
            exitKind = 0;
            return hasActivations;
        }

        /// <summary>
        /// Takes a local copy of ea. If there are no handlers it goes to block 198, skipping both
        /// the event and the HARD/other choice. Otherwise it invokes the handlers synchronously
        /// with a new DeactivationEventArgs, then selects 199 for HARD or 200 for any other type.
        /// </summary>
        private static void RaiseDeactivationEventStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, ref object state, ref TimeSpan delay, TurboActivateManager manager, DeactivationType deactivationType)
        {
            EventHandler<DeactivationEventArgs> handler = manager.ea;
            if (handler == null)
            {
                nextBlock = 198;
                return;
            }
            DeactivationEventArgs deactivationEventArgs = new DeactivationEventArgs(deactivationType);
            handler(manager, deactivationEventArgs);
            int offset;
            if (deactivationType == DeactivationType.HARD)
            {
                offset = 0;
            }
            else
            {
                offset = 1;
            }
            nextBlock = offset + 199;
        }

        /// <summary>
        /// Stores TRIALEXPIRED on LicenseInformation before calling OnLicenseChangedEvent, so the
        /// notification is raised only after the new state is in place.
        /// </summary>
        private static void ExpireTrialStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, TurboActivateManager manager)
        {
            manager.LicenseInformation.LicenseState = LicenseState.TRIALEXPIRED;
            manager.OnLicenseChangedEvent();
            exitKind = 0;
        }

        /// <summary>
        /// Ends initialization with exitKind 0; none of its arguments are read here.
        /// </summary>
        private static void ExitInitializationStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref wyDay.TurboActivate.TurboActivateException activationException, ref object state, TurboActivateManager manager, LicenseActivationMode activationMode, string limeLMGuid, string appName, Func<VersionInformation, DateTime?, string[], Task<VersionInformation>> getAllowedVersionInformation, int daysBetweenChecks, int graceDaysOnInetErr, bool remoteHLMFloatingEnabled, string additionalValue, ISettingsProvider settingsProvider, bool additionalOption)
        {
            exitKind = 0;
        }

        /// <summary>
        /// Sets DEACTIVATED and continues at block 121, the same block the trial-expired setter
        /// reaches.
        /// </summary>
        private static void SetDeactivatedStateStep(ref int nextBlock, ref int exitKind, ref int leaveBlock, Exception exception, ref LicenseIntermediateState intermediateState, ref object state, ref LicenseState licenseState, TurboActivateManager manager, LicenseState previousState, bool firstCondition, bool secondCondition)
        {
            licenseState = LicenseState.DEACTIVATED;
            nextBlock = 121;
        }
    }
}
