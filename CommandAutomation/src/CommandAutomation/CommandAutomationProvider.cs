/*
 * Turns arguments from the command line, the named pipe and file paths into queued Command
 * objects, then runs them against the transfer engine, settings, license controller and UI.
 * Arguments reach AddCommands at start or arrive from another process through the pipe that the
 * constructor starts and SendArgumentsToRunningInstance writes to. Both routes feed the shared
 * _commands queue, which ProcessCommands drains under a lock. Source and destination commands
 * record node identifiers in _sources and _destinations, and StartTransfers pairs these and clears
 * them. Single-path source and copy requests are batched by two polling timers that wait for a
 * pause, and most work that touches WPF is marshalled onto the application dispatcher.
 */
using BusinessLogic.Engine;
using IBusinessLogic.Entities.TransferStartFailureInformation;
using ExecutionLogic.Job;
using IBusinessLogic.Alert;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Preset;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Exceptions;
using Localization;
using log4net;
using Newtonsoft.Json;
using OffShootSettings;
using Sentry;
using Shell32;
using SHDocVw;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Guids;
using FenleNex.Win.SharedDependencies.Utilities.ProcessCommunication;
using FenleNex.Win.SharedDependencies.UpdateController;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using Timer = System.Timers.Timer;

namespace CommandAutomation
{
    public partial class CommandAutomationProvider
    {
        #region Member
        /// <summary>
        /// Most actions below write the same message here and to the callback logger. Some errors
        /// and details, such as deserialization failures and clipboard paths, go only to this class
        /// logger.
        /// </summary>
        private static ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static ILog _callbackLogger = LogManager.GetLogger("CallbackLogger");

        /// <summary>
        /// Created lazily on the first read of Instance, with no locking. Creating it also starts
        /// the named-pipe listener, so that first read has this side effect.
        /// </summary>
        private static CommandAutomationProvider _commandAutomation = null;

        public static CommandAutomationProvider Instance
        {
            get
            {
                if (_commandAutomation == null)
                {
                    _commandAutomation = new CommandAutomationProvider();
                }

                return _commandAutomation;
            }
        }

        /// <summary>
        /// The interval is in milliseconds, so a test crash fires about one second after
        /// CrashApplication starts this timer.
        /// </summary>
        private Timer _crashTimer = new Timer(1000);

        /// <summary>
        /// Static pipe server, assigned and started by the constructor and listening under the same
        /// name that SendArgumentsToRunningInstance sends to.
        /// </summary>
        private static NamedPipe<string> _argumentsPipe;

        /// <summary>
        /// While this is null, ProcessCommands stops at the first command outside the seven
        /// owner-free kinds. Licensing, sources, destinations, clipboard and pro commands therefore
        /// wait in the queue.
        /// </summary>
        public DependencyObject Owner = null;
        /// <summary>
        /// Identifiers of nodes added by SetSourceNode and SetDestinationNode. They wait here until
        /// StartTransfers combines them into pairs and empties both lists.
        /// </summary>
        private List<Guid> _sources;
        private List<Guid> _destinations;

        /// <summary>
        /// Pending commands. The list is both the queue and the lock object for AddCommands and
        /// ProcessCommands, and a failed parse replaces it with a new empty list.
        /// </summary>
        private List<Command> _commands;

        /// <summary>
        /// Paths collected from SetContextSource calls. _counter counts 10 ms ticks since the last
        /// path was added, and the batch fires once the count passes 50.
        /// </summary>
        private List<string> _contextPathsTemp;
        private int _counter;
        private Timer _contextSourceTimer;

        /// <summary>
        /// Copy counterpart of the source batch, with the same counting and the same 10 ms timer,
        /// used by CopyToClipboard.
        /// </summary>
        private List<string> _copyContextPathsTemp;
        private int _copyCounter;
        private Timer _contextCopyTimer;

        /// <summary>
        /// Hooks set by the host window. Quit and restart fall back to shutting down directly when
        /// CloseApplicationDelegate is null. Without its delegate, an activate, trial or settings
        /// command does nothing, and a started transfer simply does not switch views.
        /// </summary>
        public Action<bool, bool> CloseApplicationDelegate;
        public Action<bool> ShowTransferViewDelegate;
        public Func<string, Task<bool>> ActivateLicenseDelegate;
        public Action<string> ShowSettingsTabDelegate;
        public Action<string> RequestTrialLicenseDelegate;

        /// <summary>
        /// ACTIONS is matched after the scheme has been stripped. The text after JSON is the
        /// URL-encoded command list.
        /// </summary>
        private const string ACTIONS = "actions";
        private const string JSON = "?json=";
        #endregion

        /// <summary>
        /// The timers are created stopped. Only the pipe begins listening here, and it replaces any
        /// pipe an earlier instance assigned to the static field.
        /// </summary>
        public CommandAutomationProvider()
        {
            _sources = new List<Guid>();
            _destinations = new List<Guid>();
            _commands = new List<Command>();

            _crashTimer.Elapsed += CrashTimer_Elapsed;

            _argumentsPipe = new NamedPipe<string>("OffShoot");
            _argumentsPipe.OnRequest += ArgumentsPipe_OnRequest;
            _argumentsPipe.Start();

            _contextSourceTimer = new Timer(10);
            _contextSourceTimer.Elapsed += ContextSourceTimerTick;
            _contextPathsTemp = new List<string>();
            _counter = 0;

            _contextCopyTimer = new Timer(10);
            _contextCopyTimer.Elapsed += ContextCopyTimerTick;
            _copyContextPathsTemp = new List<string>();
            _copyCounter = 0;
        }

        /// <summary>
        /// Runs on a thread-pool thread, and stopping first makes it fire once. Throwing inside
        /// BeginInvoke raises the exception on the UI thread, where it goes unhandled instead of
        /// being swallowed by the timer.
        /// </summary>
        private void CrashTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _crashTimer.Stop();
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                throw new System.Exception("Test Crash");
            });
        }

        #region Automation Callbacks

        public void AddUICallbacks(Action<string> activateLicense = null, Action deactivateLicense = null, Action<string> requestTrialLicense = null)
        {
        }

        #endregion

        #region Arguments

        /// <summary>
        /// Parses one argument string into commands and adds them to the queue. The queue then runs
        /// at once if any queued command, old or new, is an ImmediateCommand.
        /// </summary>
        public void AddCommands(string arguments, bool addToStart = false)
        {
            lock (_commands)
            {
                if (!string.IsNullOrWhiteSpace(arguments))
                {
                    // Defaults to the first scheme and switches to the second only when the text
                    // starts with it. Either way, the prefix check below succeeds for both URL
                    // forms.
                    string apiProtocol = "offshoot://";
                    if (arguments.StartsWith("hedge://", StringComparison.InvariantCultureIgnoreCase))
                        apiProtocol = "hedge://";
                    if (!arguments.StartsWith(apiProtocol, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Text without a scheme is treated as a file path and routed by its
                        // extension. Anything else is logged and dropped.
                        if (arguments.EndsWith(".offshoot", StringComparison.InvariantCultureIgnoreCase) || arguments.EndsWith(".OffShoot", StringComparison.InvariantCultureIgnoreCase))
                        {
                            _commands.Add(new ProcessHedgePreset { fileName = arguments });
                        }
                        else if (arguments.EndsWith(".mhl", StringComparison.InvariantCultureIgnoreCase))
                        {
                            _commands.Add(new ProcessMhlFile { fileName = arguments });
                        }
                        else
                        {
                            _logger.Error("Arguments '" + arguments + "' not supported.");
                            _callbackLogger.Error("Arguments '" + arguments + "' not supported.");
                        }
                    }
                    else
                    {
                        _logger.Info("Arguments passed: " + arguments);
                        _callbackLogger.Info("Arguments passed: " + arguments);

                        // After this line the text starts with either the actions keyword or a
                        // single command.
                        arguments = arguments.Substring(apiProtocol.Length);

                        if (arguments.StartsWith(ACTIONS, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Example: for 'actions?json=%5B...%5D', IndexOf finds '?json=' at 7.
                            // The substring starts at 13 and runs to the end, leaving '%5B...%5D'
                            // for URL decoding.
                            arguments = arguments.Substring(arguments.IndexOf(JSON) + JSON.Length, arguments.Length - arguments.IndexOf(JSON) - JSON.Length);
                            try
                            {
                                arguments = HttpUtility.UrlDecode(arguments);
                                _logger.Info("json decoded: " + arguments);
                                _callbackLogger.Info("json decoded: " + arguments);


                                // With addToStart the new commands go ahead of any already queued,
                                // so they run first.
                                _commands.InsertRange(addToStart ? 0 : _commands.Count, arguments.JsonToCommandList());
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Error deserializing '" + arguments + "'. Error: " + ex.Message);
                                // A bad payload discards the whole queue, including commands that
                                // were queued by earlier calls.
                                _commands = new List<Command>();
                            }
                        }
                        else
                        {
                            try
                            {
                                // A single command, written as the rest of the URL, is turned into
                                // a list by SingleToCommandList and queued in the same position
                                // rules as the actions list.
                                _commands.InsertRange(addToStart ? 0 : _commands.Count, arguments.SingleToCommandList());
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Error extracting command from '" + arguments + "'. Error: " + ex.Message);
                                _commands = new List<Command>();
                            }
                        }
                    }

                    // Only immediate commands trigger processing here. Otherwise the queue waits
                    // for an explicit ProcessCommands call, such as the one after each pipe
                    // request.
                    if (_commands.Any(command => command is ImmediateCommand))
                    {
                        ProcessCommands();
                    }
                }
            }
        }

        /// <summary>
        /// Runs each queued command once, then drops the processed ones. Only the first seven
        /// command kinds set the result: false after quit, restart, update, crash or exception, and
        /// true after debug logging or a preset load. The last of these wins, and with none the
        /// result stays true.
        /// </summary>
        public bool ProcessCommands()
        {
            var configFinished = true;
            // Monitor locks are reentrant, so AddCommands can call this method while it already
            // holds the same lock.
            lock (_commands)
            {
                foreach (var command in _commands)
                {
                    try
                    {
                        //Immediate Commands
                        if (command is not Mainview)
                        {
                            // These seven kinds run whether or not Owner is set.
                            if (command is Quit)
                            {
                                QuitApplication();
                                configFinished = false;
                            }
                            else if (command is Restart)
                            {
                                RestartApplication();
                                configFinished = false;
                            }
                            else if (command is Update)
                            {
                                UpdateApplication();
                                configFinished = false;
                            }
                            else if (command is SentryCrash)
                            {
                                CrashApplication();
                                configFinished = false;
                            }
                            else if (command is SentryException)
                            {
                                ThrowException();
                                configFinished = false;
                            }
                            else if (command is EnableDebugLogging)
                            {
                                SetDebugLoggingEnabled();
                                configFinished = true;
                            }
                            else if (command is ProcessHedgePreset)
                            {
                                LoadHedgePresets(command as ProcessHedgePreset);
                                configFinished = true;
                            }
                            else
                            {
                                // Without an owner the loop stops here. This command and every one
                                // after it stay unprocessed and are kept for the next call.
                                if (Owner == null)
                                    break;

                                if (command is ClearLicense)
                                    ClearLicenseFile();
                                else if (command is Deactivate)
                                    DeactivateLicense();
                                else if (command is Activate)
                                    ActivateLicense(command as Activate);
                                else if (command is RequestTrial)
                                    RequestTrialLicense(command as RequestTrial);
                                else if (command is SetContextSource)
                                    SetContextSource(command as SetContextSource);
                                else if (command is CopyToClipboard)
                                    CopyToClipboard(command as CopyToClipboard);
                                else if (command is PasteFromClipboard)
                                    PasteFromClipboard(command as PasteFromClipboard);
                                else if (command is SetDestination)
                                    SetDestinationNode(command as SetDestination, Owner);
                                else if (command is ProcessMhlFile)
                                    ProcessMhlFile(command as ProcessMhlFile);
                                else if (command is OpenSettings)
                                    ShowSettingsTab(command as OpenSettings);
                                else if (SettingProvider.Instance.AllowProOption)
                                {
                                    //PRO Commands
                                    if (command is SetSource)
                                        SetSourceNode(command as SetSource, Owner);
                                    else if (command is Addtransfers)
                                        StartTransfers(Owner);
                                    else if (command is Reset)
                                        ResetNodes(command as Reset);
                                    else if (command is Setfolderformat)
                                        ChangeFolderFormat(command as Setfolderformat);
                                    else if (command is Setincrementer)
                                        ChangeIncrementer(command as Setincrementer);
                                    else if (command is Transfer)
                                        Transfer(command as Transfer);
                                    else if (command is ReloadPresets)
                                        ReloadPresets();
                                    else if (command is RestartTransfer)
                                        RestartTransfer(command as RestartTransfer);
                                }
                                else
                                {
                                    // Without the pro option, a pro-only command opens the upgrade
                                    // dialog and is still marked processed below.
                                    OpenUpgradeProDialog();
                                    _callbackLogger.Info("Contact us at api@vendor.example to enable your API.");
                                }
                            }
                        }
                        // Reached for every command that did not throw, Mainview included, which
                        // gets no action. A command that threw stays unprocessed and is tried
                        // again on the next call.
                        command.Processed = true;
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Exception occured while processing commands. Error: " + e.Message);
                        _callbackLogger.Error("Exception occured while processing commands. Error: " + e.Message);
                        SentrySdk.CaptureException(e);
                    }
                }
                // Null entries are removed as well as processed ones.
                _commands.RemoveAll(command => command == null || command.Processed == true);
            }
            return configFinished;
        }

        /// <summary>
        /// Unlike a plain AddCommands call, this also processes the queue when the request added
        /// nothing immediate.
        /// </summary>
        private void ArgumentsPipe_OnRequest(string arguments)
        {
            _logger.Info("Received '" + arguments + "' on ArgumentsPipe");
            AddCommands(arguments);
            ProcessCommands();
        }

        /// <summary>
        /// Lets a second process hand its arguments to the instance already listening on the pipe.
        /// A send failure is logged and not rethrown.
        /// </summary>
        public static void SendArgumentsToRunningInstance(string arguments)
        {
            _logger.Info("Passing '" + arguments + "' on ArgumentsPipe to running instance");
            try
            {
                NamedPipe<string>.Send("OffShoot", arguments);
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occured while sending arguments to running OffShoot instance. Error: " + ex.Message);
            }
        }
        #endregion

        #region Pro Commands

        /// <summary>
        /// The delegate's first flag is false here and true in RestartApplication. Without a
        /// delegate, the app shuts down on the UI thread.
        /// </summary>
        private void QuitApplication()
        {
            _logger.Info("Shutdown OffShoot");
            _callbackLogger.Info("Shutdown OffShoot");
            if (CloseApplicationDelegate != null)
            {
                CloseApplicationDelegate(false, false);
            }
            else
            {
                Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
            }
        }

        private void RestartApplication()
        {
            _logger.Info("Restart OffShoot");
            _callbackLogger.Info("Restart OffShoot");
            if (CloseApplicationDelegate != null)
            {
                CloseApplicationDelegate(true, false);
            }
            else
            {
                // Starts a new copy of the same executable with the 'waitforshutdown' argument
                // before shutting this one down.
                new System.Diagnostics.Process()
                {
                    StartInfo = { FileName = Environment.ProcessPath, Arguments = "waitforshutdown" }
                }.Start();
                Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
            }
        }

        private void UpdateApplication()
        {
            _logger.Info("Updating OffShoot");
            _callbackLogger.Info("Updating OffShoot");
            UpdateController.Instance.OpenUpdateDialog(false);
        }

        /// <summary>
        /// Only starts the timer. The crash itself happens about a second later, on the UI thread,
        /// in CrashTimer_Elapsed.
        /// </summary>
        private void CrashApplication()
        {
            _logger.Info("OffShoot Test Crash");
            _callbackLogger.Info("OffShoot Test Crash");
            _crashTimer.Start();
        }

        /// <summary>
        /// Reports a made-up exception to Sentry without throwing it, so the application keeps
        /// running.
        /// </summary>
        private void ThrowException()
        {
            _logger.Info("OffShoot Test Exception");
            _callbackLogger.Info("OffShoot Test Exception");
            SentrySdk.CaptureException(new Exception("Test Exception"));
        }

        /// <summary>
        /// Turns on debug logging: the setting, read at the next start, and the log file of this
        /// run, which from now on takes every level.
        /// </summary>
        private void SetDebugLoggingEnabled()
        {
            _logger.Info("Enabling debug logging");
            _callbackLogger.Info("Enabling debug logging");
            SettingProvider.Instance.SetValue("DebugLoggingEnabled", true);
            // Only appenders of type AppenderSkeleton named RollingFileAppender change. Any other
            // appender keeps its threshold.
            foreach (var appender in LogManager.GetRepository().GetAppenders().OfType<log4net.Appender.AppenderSkeleton>().Where(appender => appender.Name == "RollingFileAppender"))
            {
                appender.Threshold = log4net.Core.Level.All;
            }
        }

        #endregion

        #region HEDGE specific

        /// <summary>
        /// Copies the preset file into the presets folder unless it already lives there,
        /// overwriting a file of the same name. It then reloads, remaps and saves all presets and
        /// reloads the workflows on the UI thread with the new preset selected.
        /// </summary>
        private void LoadHedgePresets(ProcessHedgePreset processHedgePreset)
        {
            _logger.Info("Loading Presets");
            // The copy is skipped only when the file's directory string equals the PresetsLocation
            // setting exactly.
            if (File.Exists(processHedgePreset.fileName) && Path.GetDirectoryName(processHedgePreset.fileName) != SettingProvider.Instance.GetValue<string>("PresetsLocation"))
            {
                try
                {
                    if (FileFolderHelper.CreateFolderIfNotExists(SettingProvider.Instance.GetValue<string>("PresetsLocation")))
                    {
                        FileInfo fi = new FileInfo(processHedgePreset.fileName);
                        fi.CopyTo(Path.Combine(SettingProvider.Instance.GetValue<string>("PresetsLocation"), Path.GetFileName(processHedgePreset.fileName)), true);
                    }
                }
                catch (Exception e)
                {
                    // A failed copy is logged, and loading continues with whatever the folder
                    // already holds.
                    _logger.Error("Exception occured while copying preset file '" + processHedgePreset.fileName + "' to preset folder. Error: " + e.Message);
                }
            }

            var presets = PresetHelper.LoadPresets(SettingProvider.Instance.GetValue<string>("PresetsLocation"));
            var workflows = WorkFlowHelper.MapToWorkflows(presets, SettingProvider.Instance.AllowProOption);
            // Workflows and presets are paired by index. MapToWorkflows must therefore return one
            // workflow per preset, in the same order.
            for (var index = 0;index < workflows.Count; index++)
            {
                WorkFlowHelper.MapToPreset(workflows[index] as WorkFlowCopy, presets[index], false);
            }
            PresetHelper.SavePresets(presets);
            // Matches by file name alone, so the preset picked is the one whose file name equals
            // the file that was passed in.
            var presetToSelect = presets.FirstOrDefault(preset => preset.FileName == Path.GetFileName(processHedgePreset.fileName))
                .Name;
            Application.Current?.Dispatcher.Invoke(() =>
                {
                    WorkFlowProvider.Instance.LoadWorkFlows(presetToSelect);
                }
            );
        }
        #endregion

        /// <summary>
        /// Waits for the file's drive to appear, then reads the MHL details. It stops with an alert
        /// for trial licenses or an upgrade dialog for ASC MHL without pro, and otherwise asks the
        /// user before verification starts.
        /// </summary>
        private void ProcessMhlFile(ProcessMhlFile processMhlFile)
        {
            if (!processMhlFile.fileName.IsPathUnc())
            {
                // For local paths, polls up to 500 times at 10 ms, about five seconds, until some
                // connected storage's RootPath prefixes the file. UNC paths skip the wait, and
                // after a timeout the method goes on anyway.
                int loop = 0;
                while (!(
                           LANRINIAEngineProvider.Instance.ConnectedStorage.Any(storage =>
                               !string.IsNullOrEmpty(storage.RootPath) &&
                               processMhlFile.fileName.StartsWith(storage.RootPath))) && loop++ < 500)
                {
                    // The event is never set, so WaitOne only sleeps for 10 ms.
                    ManualResetEvent mre = new ManualResetEvent(false);
                    mre.WaitOne(10);
                }
            }

            (string mhlFilePath, string mhlSourcePath, bool isAscMhl, bool isTrial) mhlFileDetails = MhlVerificationJob.GetMhlDetails(processMhlFile.fileName);
            // Trial licenses get an explanatory alert, with text chosen by the MHL kind, and no
            // verification.
            if (mhlFileDetails.isTrial)
            {
                var verificationText = mhlFileDetails.isAscMhl
                    ? Localized.TrialAscMhlVerificationAlert
                    : Localized.TrialLegacyMhlVerificationAlert;
                LANRINIAAlertProvider.Instance.ShowAlertDialog(this, Localized.MhlVerificationAlertTitle, verificationText,
                    new Tuple<string, bool, Action, bool>[]
                    {
                        new(Localized.AlertOk, false, null, true)
                    });
                return;
            }

            var mhlDetails = (file: mhlFileDetails.mhlFilePath, source: mhlFileDetails.mhlSourcePath, isAscMhl: mhlFileDetails.isAscMhl);
            // ASC MHL keeps the full path, while legacy MHL shows only the file name in the alert.
            var mhlContent = mhlDetails.isAscMhl ? mhlDetails.file : Path.GetFileName(mhlDetails.file);

            if (mhlDetails.isAscMhl && !SettingProvider.Instance.AllowProOption)
            {
                OpenUpgradeProDialog(Localized.AlertProVerificationTitle, Localized.AlertProVerificationInfo);
                return;
            }

            // Existence is checked again when the button is clicked, since the file can be removed
            // while the dialog is open.
            Action onVerifyTrigger = () =>
            {
                _logger.Info("Loading MHL file");
                if (File.Exists(mhlDetails.file))
                {
                    LANRINIAEngineProvider.Instance.MhlVerification(mhlDetails);
                }
            };

            Tuple<string, bool, Action, bool>[] customButtons = new[]
            {
                new Tuple<string, bool, Action, bool>(Localized.MhlVerificationAlertButtonVerify, false, onVerifyTrigger, true),
                new Tuple<string, bool, Action, bool>(Localized.MhlVerificationAlertButtonCancel, false, null, true)
            };

            // For ASC MHL the folder two levels above the file is shown. Example:
            // D:\Card\ascmhl\x.mhl has parent D:\Card\ascmhl, whose parent D:\Card appears in the
            // text.
            var alertDescription = mhlDetails.isAscMhl ?
                string.Format(Localized.MhlVerificationAlertDescriptionAscMhl, Directory.GetParent(Directory.GetParent(mhlContent).FullName).FullName) :
                string.Format(Localized.MhlVerificationAlertDescriptionLegacy, mhlContent);


            LANRINIAAlertProvider.Instance.ShowAlertDialog(this,
                    Localized.MhlVerificationAlertTitle,
                    alertDescription,
                    customButtons);
        }

        /// <summary>
        /// Checks that all source paths share one drive and that each source and destination
        /// exists, stopping at the first failure. It then hands the paths and label straight to the
        /// engine.
        /// </summary>
        private void Transfer(Transfer transfer)
        {
            try
            {
                // Example: sources D:\A and E:\B have the roots D:\ and E:\, which differ, so
                // nothing is transferred.
                var firstSourceRoot = Path.GetPathRoot(transfer.sourcePaths[0]);
                if (transfer.sourcePaths.Any(path => Path.GetPathRoot(path) != firstSourceRoot))
                {
                    _logger.Info("Source paths must all be from the same drive");
                    _callbackLogger.Info("Source paths must all be from the same drive");
                    return;
                }

                foreach (string sourcePath in transfer.sourcePaths)
                {
                    if (!FileFolderHelper.FileOrFolderExists(sourcePath))
                    {
                        _logger.Info("Unable to set source path '" + sourcePath + "', it does not exist");
                        _callbackLogger.Info("Unable to set source path '" + sourcePath + "', it does not exist");
                        return;
                    }
                }

                foreach (string destinationPath in transfer.destinationPaths)
                {
                    if (!FileFolderHelper.FileOrFolderExists(destinationPath))
                    {
                        _logger.Info("Unable to set destination path '" + destinationPath + "', it does not exist");
                        _callbackLogger.Info("Unable to set destination path '" + destinationPath + "', it does not exist");
                        return;
                    }
                }

                if (transfer.sourcePaths.Length == 1)
                {
                    _logger.Info("Setting source with path " + transfer.sourcePaths[0]);
                    _callbackLogger.Info("Setting source with path " + transfer.sourcePaths[0]);
                }
                else
                {
                    _logger.Info($"Setting source with {transfer.sourcePaths.Length} paths");
                    _callbackLogger.Info($"Setting source with {transfer.sourcePaths.Length} paths");
                }

                if (transfer.destinationPaths.Length == 1)
                {
                    _logger.Info("Setting destination with path " + transfer.destinationPaths[0]);
                    _callbackLogger.Info("Setting destination with path " + transfer.destinationPaths[0]);
                }
                else
                {
                    _logger.Info($"Setting {transfer.destinationPaths.Length} destinations");
                    _callbackLogger.Info($"Setting {transfer.destinationPaths.Length} destinations");
                }

                // Exceptions from this call or the checks above are caught below without logging,
                // and ProcessCommands still marks the command processed.
                LANRINIAEngineProvider.Instance.Transfer(transfer.sourcePaths, transfer.destinationPaths, transfer.label);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs an ended transfer again, named by its identifier; the engine refuses a transfer
        /// that is still running or whose source or destination is gone.
        /// </summary>
        private void RestartTransfer(RestartTransfer restartTransfer)
        {
            _logger.Info("Restarting transfer '" + restartTransfer.id + "'");
            _callbackLogger.Info("Restarting transfer '" + restartTransfer.id + "'");

            var restarted = false;
            // A non-GUID id skips the engine call and leaves restarted false, so it is logged as a
            // failure.
            if (Guid.TryParse(restartTransfer.id, out var identifier))
            {
                // The engine call runs synchronously on the UI thread. Without an Application,
                // restarted also stays false.
                Application.Current?.Dispatcher.Invoke(() =>
                    {
                        restarted = LANRINIAEngineProvider.Instance.RestartTransfer(identifier);
                    }
                );
            }

            if (!restarted)
            {
                _logger.Info("Unable to restart transfer '" + restartTransfer.id + "'");
                _callbackLogger.Info("Unable to restart transfer '" + restartTransfer.id + "'");
            }
        }

        /// <summary>
        /// Reloads workflows on the UI thread without naming a preset to select, unlike
        /// LoadHedgePresets.
        /// </summary>
        private void ReloadPresets()
        {
            _logger.Info("Reloading presets through api");
            _callbackLogger.Info("Reloading presets");
            Application.Current?.Dispatcher.Invoke(() =>
                {
                    WorkFlowProvider.Instance.LoadWorkFlows();
                }
            );
        }

        #region Partial Commands

        /// <summary>
        /// Null arguments fall back to the generic pro title and text, while the ASC MHL check
        /// passes its own. The dialog is shown synchronously on the UI thread.
        /// </summary>
        private void OpenUpgradeProDialog(string alertProTitle = null, string alertProDescription = null)
        {
            if(alertProTitle == null) 
            {
                alertProTitle = Localized.AlertProTitle;
            }
            if (alertProDescription == null)
            {
                alertProDescription = Localized.AlertProInfo;
            }
            Action openLearnMore = () =>
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/pro");
            };
            Action openUpgradePro = () =>
            {
                // The upgrade link carries the current license's product key.
                BrowserHelper.OpenInDefaultBrowser("https://store.vendor.example/licenses/" + LicenseController.Instance.LicenseInformation.ProductKey);
            };
            Tuple<string, bool, Action, bool>[] customButtons = new[]
            {
                new Tuple<string, bool, Action, bool>(Localized.AlertOk, true, null, true),
                new Tuple<string, bool, Action, bool>(Localized.AlertLearnMore, false, openLearnMore, false),
                new Tuple<string, bool, Action, bool>(Localized.AlertUpgradePro, true, openUpgradePro, true)
            };
            Application.Current?.Dispatcher.Invoke(() =>
                {
                    LANRINIAAlertProvider.Instance.ShowAlertDialog(this, alertProTitle, alertProDescription, customButtons);
                }
            );
        }

        private void ClearLicenseFile()
        {
            // Runs before the log lines, so they are written only if ClearLicense returns without
            // throwing.
            LicenseController.Instance.ClearLicense();
            _logger.Info("Clearing license through api");
            _callbackLogger.Info("Clearing license");
        }

        /// <summary>
        /// The returned task is not awaited, so the log line marks the start of activation and not
        /// its outcome.
        /// </summary>
        private void ActivateLicense(Activate activate)
        {
            if (ActivateLicenseDelegate != null)
            {
                ActivateLicenseDelegate(activate.key);
                _logger.Info("Activating license through api");
                _callbackLogger.Info("Activating license");
            }
        }

        private void ShowSettingsTab(OpenSettings settings)
        {
            if (ShowSettingsTabDelegate != null)
            {
                ShowSettingsTabDelegate(settings.path);
                _logger.Info("Showing settings tab");
                _callbackLogger.Info("Showing settings tab");
            }
        }

        /// <summary>
        /// Declared async void, so ProcessCommands moves on once the first await yields. An
        /// exception raised after that point never reaches its catch.
        /// </summary>
        private async void DeactivateLicense()
        {
            await LicenseController.Instance.DeactivateLicense(true, true);
            _logger.Info("Deactivating license through api");
            _callbackLogger.Info("Deactivating license");
        }

        private void RequestTrialLicense(RequestTrial requestTrial)
        {
            if (RequestTrialLicenseDelegate != null)
            {
                RequestTrialLicenseDelegate(requestTrial.email);
                _logger.Info("Requesting trial through api");
                _callbackLogger.Info("Requesting trial");
            }
        }

        /// <summary>
        /// Missing paths are logged but still passed to the engine. The engine may reject the set
        /// with an InvalidNodeException, which is logged here. The first node returned is
        /// remembered in _sources for StartTransfers.
        /// </summary>
        private void SetSourceNode(SetSource setSource, DependencyObject owner)
        {
            try
            {
                if (setSource.paths.Length == 1)
                {
                    _logger.Info("Setting source with path " + setSource.paths[0]);
                    _callbackLogger.Info("Setting source with path " + setSource.paths[0]);
                }
                else
                {
                    _logger.Info($"Setting source with {setSource.paths.Length} paths");
                    _callbackLogger.Info($"Setting source with {setSource.paths.Length} paths");
                }
                foreach (string path in setSource.paths.Where(path => !FileFolderHelper.FileOrFolderExists(path)))
                {
                    _logger.Info("Unable to set source path '" + path + "', it does not exist");
                    _callbackLogger.Info("Unable to set source path '" + path + "', it does not exist");
                }
                
                Node addedNode = LANRINIAEngineProvider.Instance.HandleDroppedNode(LANRINIAEngineProvider.Instance.Sources, null, setSource.paths, false, setSource.label)[0];
                if (addedNode != null)
                {
                    _sources.Add(addedNode.Identifier);
                }
            }
            catch (InvalidNodeException ex)
            {
                LogInvalidNodeException(true, ex);
            }
        }

        /// <summary>
        /// Each call adds its path and resets the tick count. Calls arriving within about half a
        /// second of each other therefore end up in one batch.
        /// </summary>
        private void SetContextSource(SetContextSource setContextSource)
        {
            _counter = 0;
            _contextPathsTemp.Add(setContextSource.path);
            _contextSourceTimer.Start();
        }

        /// <summary>
        /// Fires every 10 ms. On the 51st tick after the last path was added, about 510 ms, it
        /// stops the timer and turns the batch into one SetSource.
        /// </summary>
        public void ContextSourceTimerTick(object source, ElapsedEventArgs e)
        {
            _counter++;
            if (_counter > 50)
            {
                _contextSourceTimer.Stop();
                if (_contextPathsTemp.Count == 1)
                {
                    try
                    {
                        var rootPath = Path.GetPathRoot(_contextPathsTemp[0]);
                        // A drive root such as E:\ equals its own GetPathRoot and is used as it
                        // is, without asking Explorer.
                        if (_contextPathsTemp[0] == rootPath)
                        {
                            SetSource _setSource = new SetSource()
                            {
                                paths = _contextPathsTemp.ToArray()
                            };
                            _contextPathsTemp.Clear();
                            SetSourceNode(_setSource, Owner);
                        }
                        else
                        {
                            var pathInfo = File.GetAttributes(_contextPathsTemp[0]);
                            // A single path is widened to the matching Explorer selection. A
                            // folder that no window selects is used by itself.
                            List<string> paths = GetListOfSelectedItemsInWindowsExplorer(_contextPathsTemp[0], Localized.ContextSourceAlertTitle);
                            if (pathInfo.HasFlag(FileAttributes.Directory) && paths.Count == 0)
                            {
                                SetSource _setSource = new SetSource()
                                {
                                    paths = _contextPathsTemp.ToArray()
                                };
                                _contextPathsTemp.Clear();
                                SetSourceNode(_setSource, Owner);
                            }
                            else
                            {
                                SetSource _setSource = new SetSource()
                                {
                                    paths = paths.ToArray()
                                };
                                _contextPathsTemp.Clear();
                                SetSourceNode(_setSource, Owner);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Exception occured while getting source paths. Error: " + ex.Message);
                    }
                }
                else
                {
                    // Several collected paths are used as given, without asking Explorer.
                    SetSource _setSource = new SetSource()
                    {
                        paths = _contextPathsTemp.ToArray()
                    };
                    _contextPathsTemp.Clear();
                    SetSourceNode(_setSource, Owner);
                }
            }
        }

        /// <summary>
        /// Reads the selection of each open Explorer window through the Shell COM objects and
        /// returns the one that belongs to path. If two qualifying windows differ, an alert is
        /// shown and null is returned. With no qualifying window the list is empty.
        /// </summary>
        public List<string> GetListOfSelectedItemsInWindowsExplorer(string path, string multipleWindowsOpenAlertTitle)
        {
            string folder = Path.GetDirectoryName(path);
            List<string> allSelectedItems = new List<string>();
            foreach (InternetExplorer window in new ShellWindows())
            {
                // FullName is the host executable's path, so only windows hosted by explorer are
                // inspected.
                if (Path.GetFileNameWithoutExtension(window.FullName).ToLower() == "explorer")
                {
                    var selectedItems = ((IShellFolderViewDual2)window.Document).SelectedItems();
                    List<string> itemPaths = new List<string>();
                    foreach (FolderItem item in selectedItems)
                    {
                        itemPaths.Add(item.Path);
                    }

                    // Only the first selected item's folder is compared with the folder of path.
                    if (itemPaths.Count != 0 && Path.GetDirectoryName(itemPaths[0]) != folder)
                        continue;
                    // A window qualifies only with exactly one selected item or more than one
                    // hundred. Selections of 2 to 100 items are skipped.
                    if (itemPaths.Count == 0 || (itemPaths.Count > 1 && itemPaths.Count < 101))
                        continue;
                    if (!itemPaths.Contains(path))
                        continue;

                    // The first qualifying window sets the list, and a later one must hold the
                    // same items. Two windows that both select only D:\A\clip.mov agree, while a
                    // window selecting a different set triggers the alert.
                    if (allSelectedItems.Count == 0)
                    {
                        allSelectedItems.AddRange(itemPaths);
                    }
                    else if (allSelectedItems.Count != itemPaths.Count || allSelectedItems.Intersect(itemPaths).Count() != itemPaths.Count)
                    {
                        LANRINIAAlertProvider.Instance.ShowAlert(this, multipleWindowsOpenAlertTitle, Localized.ContextMultipleWindowAlertDescription);
                        return null;
                    }
                }
            }
            return allSelectedItems;
        }

        /// <summary>
        /// Same debounce as SetContextSource, feeding the copy batch instead.
        /// </summary>
        private void CopyToClipboard(CopyToClipboard copyToClipboard)
        {
            _copyCounter = 0;
            _copyContextPathsTemp.Add(copyToClipboard.path);
            _contextCopyTimer.Start();
        }

        /// <summary>
        /// Uses the same 10 ms counting as the source batch. The collected paths end up on the
        /// clipboard as a file-drop list.
        /// </summary>
        public void ContextCopyTimerTick(object source, ElapsedEventArgs e)
        {
            _copyCounter++;
            if (_copyCounter > 50)
            {
                _contextCopyTimer.Stop();
                try
                {
                    StringCollection filesCollection = new StringCollection();
                    var rootPath = Path.GetPathRoot(_copyContextPathsTemp[0]);
                    // When the first path is a drive root, the whole batch is copied without
                    // asking Explorer.
                    if (_copyContextPathsTemp[0] == rootPath)
                    {
                        // The clipboard is set through the dispatcher, because it must be used
                        // from an STA thread.
                        Application.Current?.Dispatcher.Invoke(() =>
                            {
                                filesCollection.AddRange(_copyContextPathsTemp.ToArray());
                                Clipboard.SetFileDropList(filesCollection);
                                foreach (var path in _copyContextPathsTemp)
                                {
                                    _logger.Info("Adding file to the clipboard with path '" + path + "'");
                                }
                            }
                        );
                    }
                    else
                    {
                        List<string> filesToCopy;
                        if (_copyContextPathsTemp.Count == 1)
                        {
                            var pathInfo = File.GetAttributes(_copyContextPathsTemp[0]);
                            // A single path is widened to the Explorer selection. A folder that no
                            // window selects is copied by itself.
                            filesToCopy = GetListOfSelectedItemsInWindowsExplorer(_copyContextPathsTemp[0], Localized.ContextCopyAlertTitle);
                            if (pathInfo.HasFlag(FileAttributes.Directory) && filesToCopy.Count == 0)
                            {
                                filesToCopy = _copyContextPathsTemp;
                            }
                        }
                        else
                        {
                            filesToCopy = _copyContextPathsTemp;
                        }

                        filesCollection.AddRange(filesToCopy.ToArray());
                        // Invoke is synchronous, so the logging loop reads filesToCopy before the
                        // Clear below empties the list it may share.
                        Application.Current?.Dispatcher.Invoke(() =>
                            {
                                Clipboard.SetFileDropList(filesCollection);
                                foreach (var path in filesToCopy)
                                {
                                    _logger.Info("Adding file to the clipboard with path '" + path + "'");
                                }
                            }
                        );
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception occured while copying to clipboard. Error: " + ex.Message);
                }
                // Cleared whether or not the copy succeeded, so a failed batch is not carried into
                // the next one.
                _copyContextPathsTemp.Clear();
            }
        }

        /// <summary>
        /// Reads the file-drop list on a dedicated STA thread, as the clipboard requires, and waits
        /// for that thread. With at least one file, it resets all nodes, sets the clipboard files
        /// as one source and the given path as the destination, then starts transfers, all on the
        /// UI thread.
        /// </summary>
        private void PasteFromClipboard(PasteFromClipboard pasteFromClipboard)
        {
            StringCollection clipboardSources = null;
            Thread thread = new Thread(() => clipboardSources = Clipboard.GetFileDropList());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            _logger.Debug($"Clipboard size: '{clipboardSources.Count}'");
            if (clipboardSources.Count > 0)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ResetNodes(new Reset());
                        SetSource setSource = new SetSource
                        {
                            paths = clipboardSources.Cast<string>().ToArray()
                        };
                        SetSourceNode(setSource, Owner);

                        SetDestination _setDestination = new SetDestination()
                        {
                            path = pasteFromClipboard.path
                        };
                        SetDestinationNode(_setDestination, Owner);

                        StartTransfers(Owner);
                    }
                );
            }
        }

        /// <summary>
        /// Adds one destination node for the path and remembers its identifier in _destinations. An
        /// engine rejection is logged with destination wording.
        /// </summary>
        private void SetDestinationNode(SetDestination setDestination, DependencyObject owner)
        {
            try
            {
                _logger.Info("Setting destination with path '" + setDestination.path + "'");
                _callbackLogger.Info("Setting destination with path '" + setDestination.path + "'");
                Node addedNode = LANRINIAEngineProvider.Instance.HandleDroppedNode(LANRINIAEngineProvider.Instance.Destinations, null, new[] { setDestination.path })[0];
                if (addedNode != null)
                {
                    _destinations.Add(addedNode.Identifier);
                }
            }
            catch (InvalidNodeException ex)
            {
                LogInvalidNodeException(false, ex);
            }
        }

        /// <summary>
        /// Waits up to 50 × 10 ms, about half a second, for TransferPossible, then goes on even if
        /// it stays false. Each queued source is combined with each queued destination, so 2
        /// sources and 3 destinations give 6 identifiers.
        /// </summary>
        private void StartTransfers(DependencyObject owner)
        {
            int loop = 0;
            while ((LANRINIAEngineProvider.Instance.TransferPossible == false) && loop++ < 50)
            {
                ManualResetEvent mre = new ManualResetEvent(false);
                mre.WaitOne(10);
            }
            if (LANRINIAEngineProvider.Instance.TransferPossible == false)
            {
                _logger.Info("Transfer not possible");
            }
            List<Guid> startList = new List<Guid>();
            foreach (var source in _sources)
            {
                foreach (var destination in _destinations)
                {
                    startList.Add(source.CombineGuids(destination));
                }
            }
            // Both queues are emptied here, before validation, so they are cleared even when the
            // transfer cannot start.
            _sources.Clear();
            _destinations.Clear();

            // An empty pairing list is passed on as null rather than as an empty list.
            if (startList.Count == 0)
            {
                startList = null;
            }

            // A null result means the transfer can start. Otherwise the failure's user message is
            // shown in an alert.
            var invalid = LANRINIAEngineProvider.Instance.ValidateTransferPossible();
            if (invalid == null)
            {
                _logger.Info("Starting transfer");
                _callbackLogger.Info("Starting transfer");
                Application.Current?.Dispatcher.Invoke(() =>
                    {
                        LANRINIAEngineProvider.Instance.Transfer(startList, false);
                    }
                );
                if (ShowTransferViewDelegate != null)
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                        {
                            ShowTransferViewDelegate(true);
                        }
                    );
                }
            }
            else
            {
                _logger.Info("Could not start transfer");
                _callbackLogger.Info("Could not start transfer");
                LANRINIAAlertProvider.Instance.ShowAlert(this, Localized.DialogFailedToStartTransferTitle, invalid.GetUserMessage());
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, all nodes are reset when type is null, empty,
        /// or holds exactly two entries naming Sources and Destinations in any case. One entry
        /// naming either resets just that side. Other input does nothing: ['Sources','Sources'] has
        /// two entries but no Destinations and is ignored.
        /// </summary>
        private void ResetNodes(Reset reset)
        {
            if (reset.type == null || reset.type.Length == 0
                || reset.type.Length == 2
                && reset.type.Any(str => str.Equals("Sources", StringComparison.InvariantCultureIgnoreCase))
                && reset.type.Any(str => str.Equals("Destinations", StringComparison.InvariantCultureIgnoreCase)))
            {
                _logger.Info("Resetting Sources and Destinations");
                _callbackLogger.Info("Resetting Sources and Destinations");
                Application.Current?.Dispatcher.Invoke(() =>
                    {
                        LANRINIAEngineProvider.Instance.ResetNodes();
                    }
                );
            }
            else if (reset.type.Length == 1)
            {
                if (reset.type[0].Equals("Sources", StringComparison.InvariantCultureIgnoreCase) || reset.type[0].Equals("Destinations", StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.Info("Resetting " + reset.type[0]);
                    _callbackLogger.Info("Resetting " + reset.type[0]);
                    Application.Current?.Dispatcher.Invoke(() =>
                        {
                            LANRINIAEngineProvider.Instance.ResetNodes(reset.type[0]);
                        }
                    );
                }
            }
        }

        private void ChangeFolderFormat(Setfolderformat setfolderformat)
        {
            _logger.Info("Setting FolderFormat to '" + setfolderformat.format + "'");
            _callbackLogger.Info("Setting FolderFormat to '" + setfolderformat.format + "'");
            // The format string is stored as given, without any check.
            SettingProvider.Instance.SetValue<string>("FolderFormatPattern", setfolderformat.format);
        }

        private void ChangeIncrementer(Setincrementer setIncrementer)
        {
            _logger.Info($"Setting Incrementer to {setIncrementer.incrementer}");
            _callbackLogger.Info($"Setting Incrementer to {setIncrementer.incrementer}");
            // Padded to at least three digits: 7 becomes '007' and 42 becomes '042', while 1234
            // stays '1234'.
            SettingProvider.Instance.SetValue<string>("FolderFormatIncrementer", setIncrementer.incrementer.ToString().PadLeft(3, '0'));
        }

        /// <summary>
        /// The source flag chooses the wording for the two reasons that can apply to either side.
        /// The other three reasons name a fixed side.
        /// </summary>
        private void LogInvalidNodeException(bool source, InvalidNodeException ivnEx)
        {
            string logMessage = string.Empty;

            switch (ivnEx.Reason)
            {
                case InvalidReasonType.FILE_AS_DESTINATION:
                    logMessage = "Failed to set destination: '" + ivnEx.DiskLabel + "' is a file";
                    break;

                case InvalidReasonType.PATH_DOES_NOT_EXIST:
                    if (source)
                        logMessage = "Failed to set source: selected paths do not exists";
                    else
                        logMessage = "Failed to set destination: '" + ivnEx.DiskLabel + "' does not exists";
                    break;

                case InvalidReasonType.PATHS_ON_DIFFERENT_DRIVES:
                    logMessage = "Failed to set source: paths are on different drives";
                    break;

                case InvalidReasonType.DRIVE_DOES_NOT_EXIST:
                    logMessage = $"Failed to set {(source ? "source" : "destination")}: drive '{ivnEx.DiskLabel}' does not exist";
                    break;

                case InvalidReasonType.DRIVE_IS_WRITE_PROTECTED:
                    logMessage = "Failed to set destination: '" + ivnEx.DiskLabel + "' is write protected";
                    break;
            }

            if (logMessage != null)
            {
                _logger.Warn(logMessage);
                _callbackLogger.Warn(logMessage);
            }
        }

        #endregion
    }
}
