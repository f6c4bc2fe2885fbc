/*
 * Hosts the WPF application's entry point and startup sequence. Main configures log4net appenders,
 * initializes the Sentry SDK with a crash hook, then runs the App, whose Startup handler enforces
 * a single instance through a named mutex. The instance that owns the mutex queues command-line
 * commands and runs the update and license checks; it quits on a failed assembly check or an
 * invalid license, and otherwise builds and shows the main window around onboarding and command
 * processing. A second instance instead focuses the running one, forwards its arguments and shuts
 * down. The static mutex fields are shared between startup and OnExit, and a crash dialog can
 * relaunch the executable with the waitforshutdown argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Resources;
using Sentry;
using Sentry.Extensibility;
using Service;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using FenleNex.Win.SharedDependencies.Utilities.SentryHelper;
using FenleNex.Win.SharedDependencies.Utilities.UserInterface;
using CommandAutomation;

namespace OffShoot;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App
{
    /// <summary>
    /// Cached current process. Its Id tags the logger name and is skipped when searching for a
    /// running instance, and its ProcessName selects the candidate processes.
    /// </summary>
    private static readonly Process _current = Process.GetCurrentProcess();

    /// <summary>
    /// The logger name combines the declaring type with the process id, so lines written to the
    /// shared log by different instances can be told apart.
    /// </summary>
    private static ILog _logger =
        LogManager.GetLogger($"{MethodBase.GetCurrentMethod().DeclaringType} {_current.Id}");

    /// <summary>
    ///     The mutex for running a single instance of the application.
    /// </summary>
    private static Mutex _applicationMutex;

    /// <summary>
    /// True only when this process created and owns the named mutex. It gates both the full startup
    /// path and the release of the mutex in OnExit.
    /// </summary>
    private static bool _ownsApplicationMutex = false;

    public App()
    {
        // With explicit shutdown, closing a startup dialog before the main window exists does not
        // end the process. The app ends only through the Shutdown calls in Application_Startup.
        this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Registers the namespaces of Visibility and object with QuickConverter's tokenizer, so
        // converter expressions can use types from them.
        QuickConverter.EquationTokenizer.AddNamespace(typeof(Visibility));
        QuickConverter.EquationTokenizer.AddNamespace(typeof(object));
    }

    /// <summary>
    /// Builds the log4net configuration in code. The root logger gets a size-rolled file appender
    /// and an in-memory appender, while LicenseLogger and CallbackLogger each write only to their
    /// own appender. Main calls this before Sentry is initialized and before App exists, so all
    /// later logging already has appenders.
    /// </summary>
    private static void SetupLoggers()
    {
        // default root logger used by CommandAutomationProvider and other classes
        var hierarchy = (Hierarchy)LogManager.GetRepository();
        // Root level All lets every event through, and filtering is done per appender through
        // Threshold.
        hierarchy.Root.Level = Level.All;

        // layouts of the log entries
        var layoutLogger = new log4net.Layout.PatternLayout
        {
            ConversionPattern = "%date %level %logger - %message%newline"
        };
        // PatternLayout settings only take effect after ActivateOptions; the same holds for each
        // appender below.
        layoutLogger.ActivateOptions();

        var layoutCallback = new log4net.Layout.PatternLayout
        {
            ConversionPattern = "%date - %message%newline"
        };
        layoutCallback.ActivateOptions();

        // Release builds write Info and above to the file, while other release types write
        // everything.
        var fileAppender = new RollingFileAppender
        {
            Name = "RollingFileAppender",
            Encoding = System.Text.Encoding.UTF8,
            File = Path.Combine(OffShootSettings.SettingProvider.OffShootApplicationDataFolder, "OffShoot.log"),
            Layout = layoutLogger,
            Threshold = OffShootSettings.SettingProvider.AppReleaseType == ReleaseTypeEnum.Release
                ? Level.Info
                : Level.All
        };

        // The DebugLoggingEnabled setting overrides the release threshold, so even a Release build
        // writes debug entries.
        if (OffShootSettings.SettingProvider.Instance.GetValue<bool>("DebugLoggingEnabled"))
        {
            fileAppender.Threshold = Level.All;
        }

        // Size rolling with one backup and a static file name: when the file reaches 5MB it is
        // renamed to a single backup and a fresh file is started, so at most about 10MB is kept.
        fileAppender.MaxSizeRollBackups = 1;
        fileAppender.MaximumFileSize = "5MB";
        fileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
        fileAppender.StaticLogFileName = true;
        // MinimalLock holds the file only during each write, so another process, such as a second
        // instance starting up, can append to the same file.
        fileAppender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
        fileAppender.ActivateOptions();

        hierarchy.Root.AddAppender(fileAppender);

        // MemoryAppender for in memory logging and later public usage of loggings
        var memoryAppender = new MemoryAppender
        {
            Name = "MemoryAppender", Layout = layoutLogger, Threshold = Level.All
        };

        // Events are kept in memory so they can be read back in-process by looking up this
        // appender by name.
        memoryAppender.ActivateOptions();

        hierarchy.Root.AddAppender(memoryAppender);

        var licenseLogAppender = new MemoryAppender
        {
            Name = "LicenseLogAppender", Layout = layoutLogger, Threshold = Level.All
        };
        licenseLogAppender.ActivateOptions();

        var licenseLoggerRepository = LogManager.GetLogger("LicenseLogger").Logger as Logger;

        // With Additivity false, license entries stay out of the root's file and memory appenders
        // and go only to LicenseLogAppender.
        licenseLoggerRepository.Additivity = false;
        licenseLoggerRepository.AddAppender(licenseLogAppender);

        // RollingMode.Once with zero backups replaces the previous callback file each time the
        // appender is activated, so the file holds only the current run's callback entries.
        var callbackLogAppender = new RollingFileAppender
        {
            Name = "CallbackLogAppender",
            Encoding = System.Text.Encoding.UTF8,
            File = Path.Combine(OffShootSettings.SettingProvider.OffShootApplicationDataFolder, "OffShootCallback.log"),
            Layout = layoutCallback,
            MaxSizeRollBackups = 0,
            RollingStyle = RollingFileAppender.RollingMode.Once,
            StaticLogFileName = true,
            LockingModel = new log4net.Appender.FileAppender.MinimalLock()
        };
        callbackLogAppender.ActivateOptions();

        var callbackLoggerRepository = LogManager.GetLogger("CallbackLogger").Logger as Logger;

        // Like the license logger, callback entries bypass the root appenders.
        callbackLoggerRepository.Additivity = false;
        callbackLoggerRepository.AddAppender(callbackLogAppender);

        // Does not seem to work with WPF
        hierarchy.Configured = true;
    }

    /// <summary>
    /// Runs the startup sequence on the UI thread. Each await resumes on the dispatcher, so the
    /// dialogs and windows created later are on the UI thread.
    /// </summary>
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        // On an unhandled exception, blocks the failing thread for up to two seconds so queued
        // Sentry events can be sent before the process terminates.
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        };

        // Settings are migrated before any of them are read below.
        OffShootSettings.SettingProvider.Instance.MigrateRoamingFolder();
        OffShootSettings.SettingProvider.Instance.LogApplicationVersion();

        //Use software rendering if hardware acceleration is disabled (which is the default setting)
        if (OffShootSettings.SettingProvider.Instance.GetValue<bool>("DisableHardwareAcceleration"))
        {
            // Force the application to use software rendering (shouldn't be accelerated anyway, but uses a lot
            // more resources, so we better specify)
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        // Because of some setting overrides in the dependant properties of OffShootSettings, minimum is required for a good funtion of
        // WPFLocalizeExtension in the rest of the application. (https://wpflocalizeextension.codeplex.com)
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage
                .GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

        // Parse command line arguments
        var args = "";
        // Arguments are joined with single spaces and then trimmed, so no arguments give an empty
        // string. The joined string is compared whole against waitforshutdown and searched for
        // flags later.
        for (var i = 0; i < e.Args.Length; i++) args += e.Args[i] + " ";

        args = args.Trim();

        _logger.Info(
            $"OffShoot ({VersionFormatting.ToFriendlyString(OffShootSettings.SettingProvider.Instance.ApplicationVersion)}) instanciated {DateTime.Now} {(args.Length == 0 ? "without arguments" : "with arguments: " + args)}");

        // Set when a restart waited in vain for the previous instance. It makes the non-owner
        // branch shut down without focusing or forwarding to another instance.
        var waitForShutdown = false;

        // The service is started when it is installed but not running (ERROR).
        if (ServiceProvider.Instance.ServiceState == ServiceState.ERROR)
        {
            await ServiceProvider.Instance.StartServiceAsync();
        }

        // Restart path started by RestartOffShoot. The old instance may still hold the mutex, so
        // ownership is tried up to 10 times with a one-second delay after each failure, about 10
        // seconds in total.
        if (args == "waitforshutdown")
        {
            var delay = TimeSpan.FromSeconds(1);
            for (var i = 0; i < 10; i++)
            {
                // A Mutex that is not owned is disposed before the next try, so this process holds no
                // handle that keeps the old instance's mutex alive.
                _applicationMutex = new Mutex(true, "b2fad2ff-a8b9-47d2-8031-ec01da977a24",
                    out _ownsApplicationMutex);
                if (_ownsApplicationMutex)
                {
                    break;
                }

                _applicationMutex.Dispose();
                await Task.Delay(delay);

                _logger.Info("Waiting for OffShoot instance to shut down");
            }

            // If every attempt failed, the flag makes the later non-owner branch quit quietly.
            if (!_ownsApplicationMutex)
            {
                waitForShutdown = true;
                _logger.Info("Restart OffShoot failed");
                LogManager.GetLogger("CallbackLogger")?.Info("Restart OffShoot failed");
            }
            else
            {
                // Cleared so the restart marker is neither queued as a command nor matched as a
                // flag.
                args = "";
                LogManager.GetLogger("CallbackLogger")?.Info("Restart OffShoot");
            }
        }
        else
        {
            // Normal start: with initiallyOwned true, this process becomes the owner if no other
            // instance holds the named mutex; otherwise _ownsApplicationMutex stays false.
            _applicationMutex = new Mutex(true, "b2fad2ff-a8b9-47d2-8031-ec01da977a24",
                out _ownsApplicationMutex);
        }

        if (_ownsApplicationMutex)
        {
            // Command-line commands are queued before the controllers are set up; the first
            // ProcessCommands call below consumes them.
            CommandAutomationProvider.Instance.AddCommands(args, false);

            // The single instance is started up, the rest of the arguments can be processed

            OffShootSettings.SettingProvider.Instance.SetupUpdateController(UIDefines.AppIcon);
            OffShootSettings.SettingProvider.Instance.SetupLicenseController();

            // Counts the appcast versions that GetNewVersions reports as newer than the running
            // one, passing the BetaUpdatesEnabled setting along.
            var appCastItems = await UpdateController.Instance.GetVersions();
            OffShootSettings.SettingProvider.Instance.AvailableUpdatesCount = UpdateController.GetNewVersions(
                    OffShootSettings.SettingProvider.Instance.ApplicationVersion, appCastItems,
                    OffShootSettings.SettingProvider.Instance.GetValue<bool>("BetaUpdatesEnabled"))
                .Count;

            // The license must be checked and its dependent properties refreshed before the
            // SoftActivationState and LicenseState tests below read them.
            await LicenseController.Instance.CheckLicense();
            OffShootSettings.SettingProvider.Instance.UpdateLicenseDependantProperties();
            // A pending soft activation is completed automatically only when no activations are in
            // use.
            if (OffShootSettings.SettingProvider.Instance.SoftActivationState == SoftActivationState.ACTIVATIONPENDING &&
                !LicenseController.Instance.ActivationsInUse)
            {
                await LicenseController.Instance.ActivateLicense(null, true);
            }

            // Alert user and quit if security check fails for release version
            if (CollectionHelper.In(OffShootSettings.SettingProvider.AppReleaseType,
                    new[] { ReleaseTypeEnum.Release, ReleaseTypeEnum.PublicBeta }) &&
                !SecurityHelper.VerifyAssemblies())
            {
                // Release and PublicBeta builds stop here when assembly verification fails. The
                // dialog offers only a quit button, and shutdown is then requested explicitly
                // because ShutdownMode is explicit.
                Dialogs.AlertDialog.ShowCustomDialog(null,
                    Localization.Localized.OffShootLoadErrorTitle,
                    Localization.Localized.OffShootLoadErrorDescription,
                    [
                        new Tuple<string, bool, int>(Localization.Localized.AlertQuit, false, 0)
                    ]);
                Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
            }

            // Alert user and quit if the license is invalid
            else if (OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.INVALID)
            {
                // An invalid license likewise ends in a quit-only dialog followed by shutdown.
                Dialogs.AlertDialog.ShowCustomDialog(null,
                    Localization.Localized.LicenseInvalidErrorTitle,
                    Localization.Localized.LicenseInvalidErrorDescription,
                    [
                        new Tuple<string, bool, int>(Localization.Localized.AlertQuit, false, 0)
                    ]);
                Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
            }

            // Continue constructing the application
            else
            {
                _logger.Info(
                    $"Starting new OffShoot instance {(e.Args.Length == 0 ? "without arguments" : "with arguments: " + args)}");

                // If processing the queued command-line commands returns false, the app shuts down
                // instead of creating the main window.
                if (CommandAutomationProvider.Instance.ProcessCommands())
                {
                    MainWindow offShoot = null;
                    try
                    {
                        // A FileNotFoundException during main window construction leads to a
                        // dialog offering quit (value 0) or downloading the installer (value 1).
                        offShoot = new MainWindow();
                    }
                    catch (FileNotFoundException)
                    {
                        var selectedOption = Dialogs.AlertDialog.ShowCustomDialog(null,
                            Localization.Localized.LicenseGeneralError,
                            Localization.Localized.LoadErrorDescription,
                            [
                                new Tuple<string, bool, int>(Localization.Localized.AlertQuit, false, 0),
                                new Tuple<string, bool, int>(Localization.Localized.AlertDownloadInstaller,
                                    true, 1),
                            ]);

                        // Value 1 comes from the download tuple above. The installer is started,
                        // and the app shuts down in both cases.
                        if (selectedOption == 1)
                        {
                            FenleNex.Win.SharedDependencies.Utilities.ProcessHelper.ProcessHelper.StartProcess(Constants.OFFSHOOT_INSTALLER);
                        }

                        Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                    }

                    // offShoot stays null when construction failed, which skips the rest of the
                    // window setup.
                    if (offShoot != null)
                    {
                        // Always set the icon of the main window. It can't be set in the main window
                        // XAML definition because the the icon can be overridden to the application 
                        // icon when the license type is a PRO license
                        Application.Current.MainWindow.Icon = OffShootSettings.SettingProvider.Instance.IsProLicence
                            ? UIDefines.AppIconPro
                            : UIDefines.AppIcon;
                        // Onboarding can activate a license or open a settings tab through
                        // callbacks into the main window. Its returned tab name is queued as a
                        // command, and if processing it returns false the app shuts down.
                        var selectedTabName = await Onboarding.OnboardingLogic.ShowOnboardingOnStartup(
                            LicenseController.Instance.LicenseInformation,
                            LicenseController.Instance.AllowedVersion,
                            (licenseKey) => offShoot.ActivateLicense(licenseKey),
                            (selectedTab) => { offShoot.ShowSettingDialog(selectedTab); }
                        );
                        CommandAutomationProvider.Instance.AddCommands(selectedTabName, true);

                        if (!CommandAutomationProvider.Instance.ProcessCommands())
                        {
                            Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                        }
                        else
                        {
                            // Owner is assigned before Show, so commands processed afterwards act
                            // on this window.
                            CommandAutomationProvider.Instance.Owner = offShoot;
                            // Minimize main window when given --showOffShoot=False or --showHedge=False arguments
                            if (args.Contains("showOffShoot=False") || args.Contains("showHedge=False"))
                            {
                                offShoot.WindowState = WindowState.Minimized;
                            }

                            offShoot.Show();

                            // process all commands that need to run after the application has started
                            CommandAutomationProvider.Instance.ProcessCommands();
                        }
                    }
                }
                else
                {
                    Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                }

                // Recorded on every owner path that passes the assembly and license checks,
                // including when command processing requested shutdown.
                EventLogging.EventLogsProvider.Instance.AppStarted();
            }
        }
        else
        {
            // Second instance: unless the restart wait failed, it brings the existing window
            // forward (skipped for showOffShoot=False), forwards its arguments, then exits without
            // owning the mutex.
            if (!waitForShutdown)
            {
                if (!args.Contains("showOffShoot=False"))
                {
                    // Instances are found by process name. The loop stops at the first other
                    // process, whether focusing it succeeded or threw.
                    var processes = Process.GetProcessesByName(_current.ProcessName);

                    // Go through all running instances of OffShoot and activate our own OffShoot instance
                    foreach (var p in processes)
                    {
                        var id = p.Id;
                        if (id == _current.Id) continue;

                        _logger.Info(
                            $"Activating running OffShoot instance {(args.Length == 0 ? "without arguments" : "with arguments: " + args)}");

                        try
                        {
                            WindowFocus.FocusWindow(p.MainWindowHandle);
                            break;
                        }
                        catch (Exception ex)
                        {
                            SentrySdk.CaptureException(ex);
                            _logger.Error(
                                $"Exception occured while activating running OffShoot instance. Error: {ex.Message}");
                            break;
                        }
                    }
                }

                // Only non-blank arguments are forwarded to the running instance.
                if (!string.IsNullOrWhiteSpace(args))
                    CommandAutomationProvider.SendArgumentsToRunningInstance(args);
                Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
            }
            else
            {
                Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only the owning process closes and disposes the named mutex; other processes skip this.
        if (_ownsApplicationMutex)
        {
            _logger.Info("Free OffShoot mutex");
            _applicationMutex?.Close();
            _applicationMutex?.Dispose();
        }

        _logger.Info($"Shutdown OffShoot instance");
    }

    /// <summary>
    /// WPF requires an STA entry point. Loggers are configured first, then Sentry wraps the whole
    /// run, so the SDK is disposed when Run returns.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        SetupLoggers();

        var options = new SentryOptions
        {
            // Without a DSN the SDK is disabled, so nothing is sent.
            Dsn = Constants.SENTRY_URL ?? SentryConstants.DisableSdkDsnValue,
            StackTraceMode = StackTraceMode.Original,
            AutoSessionTracking = true,
            Release = VersionFormatting.ToFriendlyString(OffShootSettings.SettingProvider.Instance.ApplicationVersion)
        };
        // Every event passes through ShowSentryCrashDialog before sending, and what it returns is
        // handed back to the SDK.
        options.SetBeforeSend(ShowSentryCrashDialog);

        using (SentrySdk.Init(options))
        {
            var app = new App();
            // InitializeComponent loads the App.xaml definition before Run starts the message loop
            // and raises Startup.
            app.InitializeComponent();
            app.Run();
        }
    }

    /// <summary>
    /// Runs inside Sentry's send pipeline. It logs the innermost exception and makes sure the
    /// license controller exists so its email can prefill the dialog. It then hands the work to
    /// SentryHelper along with an invoker that runs the feedback dialog on the UI dispatcher.
    /// </summary>
    private static SentryEvent ShowSentryCrashDialog(SentryEvent sentryEvent)
    {
        Exception exception = sentryEvent.Exception;

        // Walks to the innermost exception. For example, a TargetInvocationException wrapping an
        // IOException logs the IOException's message and stack trace.
        while (exception?.InnerException != null)
            exception = exception.InnerException;

        if (exception != null)
        {
            _logger.Error($"Unhandled exception occured: {exception.Message}");
            _logger.Error($"{exception.StackTrace}");
        }

        // The invoker yields null when there is no current Application.
        Func<Func<List<string>>, List<string>> invoker = (func) =>
        {
            return Application.Current?.Dispatcher.Invoke(func);
        };

        // A crash before startup reached SetupLicenseController leaves the controller
        // uninitialized, so it is set up here before LicenseInformation is read.
        if (!OffShootSettings.SettingProvider.Instance.LicenseControllerInitialized)
        {
            InitializeAndCheckLicense(sentryEvent);
        }

        return SentryHelper.ShowDialog<OffShootSentryAttachment>(sentryEvent, ShowSentryFeedbackDialog, invoker,
            Path.Combine(OffShootSettings.SettingProvider.OffShootApplicationDataFolder, "Crash Reports"),
            RestartOffShoot,
            LicenseController.Instance.LicenseInformation.Email,
            OffShootSettings.SettingProvider.AppReleaseType.ToString());
    }

    /// <summary>
    /// Bounded license check for crash reports: setup and check run on the thread pool and are
    /// waited on for at most 5 seconds. The result is stored on the event as the SentryLicenseCheck
    /// tag: Success, a base exception type name, TimeoutException, or the type name of an exception
    /// thrown while waiting.
    /// </summary>
    private static void InitializeAndCheckLicense(SentryEvent sentryEvent)
    {
        try
        {
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                Task t = Task.Run(async () =>
                {
                    OffShootSettings.SettingProvider.Instance.SetupLicenseController();
                    await LicenseController.Instance.CheckLicense();
                }, cancellationTokenSource.Token);

                if (t.Wait(TimeSpan.FromSeconds(5)))
                {
                    if (t.IsFaulted)
                    {
                        sentryEvent.SetTag("SentryLicenseCheck",
                            t.Exception?.GetBaseException().GetType().Name ?? "Unknown");
                    }
                    else
                    {
                        sentryEvent.SetTag("SentryLicenseCheck", "Success");
                    }
                }
                else
                {
                    // Cancelling the token only stops a task that has not yet started. A running
                    // check continues, and the crash report simply proceeds without waiting for
                    // it.
                    cancellationTokenSource.Cancel();
                    sentryEvent.SetTag("SentryLicenseCheck", "TimeoutException");
                }
            }
        }
        catch (Exception ex)
        {
            // Records the type name of any exception thrown by the setup or the wait.
            sentryEvent.SetTag("SentryLicenseCheck", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Starts a new copy of the current executable with the waitforshutdown argument. The new
    /// process waits up to about 10 seconds for this one to give up the mutex before taking over.
    /// </summary>
    private static void RestartOffShoot()
    {

        Process p = new Process()
        {
            StartInfo =
            {
                FileName = Environment.ProcessPath,
                Arguments = "waitforshutdown",
            },
        };
        p.Start();
    }

    /// <summary>
    /// Builds the crash feedback dialog: an email input prefilled from the license, a crash
    /// description input, and a checkbox for adding logs that is checked by default.
    /// storedSentryEvent selects the description text that mentions a restart.
    /// </summary>
    private static List<string> ShowSentryFeedbackDialog(bool storedSentryEvent)
    {
        return new Dialogs.MultipleInputDialog()
            .AddInput(1,
                Localization.Localized.CueBannerEmail,
                LicenseController.Instance.LicenseInformation.Email)
            .AddInput(10,
                Localization.Localized.CueBannerDescribeCrash)
            .AddCheckbox(Localization.Localized.AddLoggingToCrashReport, true)
            .ShowDialog
            (
                null,
                Localization.Localized.UnexpectedErrorTitle,
                storedSentryEvent ? Localization.Localized.UnexpectedErrorDescriptionRestart : Localization.Localized.UnexpectedErrorDescription,
                Localization.Localized.AlertSend,
                Localization.Localized.AlertDontSend
            );
    }

    /// <summary>
    /// Diagnostic logger that reports every level as enabled and discards all messages.
    /// </summary>
    private class SentryLogger : IDiagnosticLogger
    {
        public bool IsEnabled(SentryLevel level)
        {
            return true;
        }

        public void Log(SentryLevel logLevel, string message, Exception? exception = null, params object[]? args)
        {
        }
    }
}
