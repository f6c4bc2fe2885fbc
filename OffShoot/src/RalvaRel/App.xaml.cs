/*
 * Boots the WPF application and lets only one process at a time become the primary instance. Main
 * starts Sentry with a hook that asks the user before any event is sent, then constructs App,
 * which sets up log4net appenders, and runs it. Application_Startup tries to take a named mutex;
 * the owner verifies assemblies, queues the command-line commands, checks or activates the
 * license, builds and shows the main window and runs onboarding commands. A process that does not
 * get the mutex focuses the running instance, forwards its arguments and shuts down. OnExit closes
 * the mutex only when this process owns it.
 */
#pragma warning disable SA1649 
using RalleLor;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Reflection;
using System.Collections.Generic;
using RalvaRel.Dialogs;
using Localization;
using Sentry;
using Sentry.Protocol;
using Utilities;
using Utilities.UserInterface;
using CommandAutomation;
using Resources;
using Resources.Types;
using System.Globalization;
using Log4NetUtilities;
using Utilities.Network;
using InputOutputServices;
using LimeLM;
using FenleNex.OSOperations;
using Onboarding;
using CommonViewModel;
using Utilities.ObjectVariables;
using HedgeSettings;
using ControlsLib.Utilities;
using System.Windows.Controls;

namespace RalvaRel
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Mutex for a single instance of the application
        /// </summary>
        private static Mutex m_ApplicationMutex;

        /// <summary>
        /// Current process
        /// </summary>
        private static Process m_Current = Process.GetCurrentProcess();

        /// <summary>
        /// Logger
        /// </summary>
        private static log4net.ILog m_Logger = log4net.LogManager.GetLogger(string.Format("{0} {1}", MethodBase.GetCurrentMethod().DeclaringType, m_Current.Id));

        /// <summary>
        /// Indicates ownership of application mutex
        /// </summary>
        private static bool m_OwnsApplicationMutex = false;

        #region Construction

        /// <summary>
        /// Runs before Application_Startup, so the appenders are in place before any startup
        /// logging is written.
        /// </summary>
        public App()
        {
            // With explicit shutdown, closing dialogs or windows never ends the process, so every
            // exit path in Application_Startup has to call Shutdown itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            SetupLoggers();

            // Registers the namespaces of these types with QuickConverter so its expressions can
            // refer to them.
            QuickConverter.EquationTokenizer.AddNamespace(typeof(System.Windows.Visibility));
            QuickConverter.EquationTokenizer.AddNamespace(typeof(object));
        }

        /// <summary>
        /// Builds the whole log4net setup in code: a size-rolled main file, an in-memory copy of
        /// all events, and two non-additive named loggers with their own appenders.
        /// </summary>
        private void SetupLoggers()
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            // The root logger passes every level, so filtering happens only in each appender's
            // Threshold.
            hierarchy.Root.Level = log4net.Core.Level.All;

            var layout = new log4net.Layout.PatternLayout();
            layout.ConversionPattern = "%date %level %logger - %message%newline";
            layout.ActivateOptions();

            var layoutCallback = new log4net.Layout.PatternLayout();
            layoutCallback.ConversionPattern = "%date - %message%newline";
            layoutCallback.ActivateOptions();

            var appender = new log4net.Appender.RollingFileAppender();
            appender.Name = "RollingFileAppender";
            appender.Encoding = System.Text.Encoding.UTF8;
            appender.File = LongPath.Path.Combine(HedgeSettings.SettingProvider.Instance.HedgeApplicationDataFolder, "Hedge.log");
            appender.Layout = layout;
            // Release builds write Info and above to the file, other builds write everything; the
            // DebugLoggingEnabled setting below forces everything in any build.
            appender.Threshold = HedgeSettings.SettingProvider.Instance.AppReleaseType == ReleaseTypeEnum.Release ? log4net.Core.Level.Info : log4net.Core.Level.All;
            
            if (SettingProvider.Instance.GetSetting("DebugLoggingEnabled").GetValue<bool>())
            {
                appender.Threshold =     log4net.Core.Level.All;
            }
            
            // Rolls by size: at 5MB the file is moved to a single backup, so the main log plus its
            // backup stay near 10MB in total.
            appender.MaxSizeRollBackups = 1;
            appender.MaximumFileSize = "5MB";
            appender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
            appender.StaticLogFileName = true;
            // MinimalLock opens the file only while writing, so a second instance started
            // alongside this one can log to the same file.
            appender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);

            // Keeps every event in memory at level All, independent of the file appender's
            // threshold.
            var memoryAppender = new log4net.Appender.MemoryAppender();
            memoryAppender.Name = "MemoryAppender";
            memoryAppender.Layout = layout;
            memoryAppender.Threshold = log4net.Core.Level.All;
            memoryAppender.ActivateOptions();
            hierarchy.Root.AddAppender(memoryAppender);

            // This memory appender is not added to the root; it is attached only to the license
            // logger below.
            var licenseLogAppender = new log4net.Appender.MemoryAppender();
            licenseLogAppender.Name = "LicenseLogAppender";
            licenseLogAppender.Layout = layout;
            licenseLogAppender.Threshold = log4net.Core.Level.All;
            licenseLogAppender.ActivateOptions();

            log4net.Repository.Hierarchy.Logger licenseLogger = log4net.LogManager.GetLogger("LicenseLogger").Logger as log4net.Repository.Hierarchy.Logger;
            System.Diagnostics.Debug.Assert(null != licenseLogger);
            // Additivity false keeps license events out of the root appenders, so they reach only
            // the license memory appender.
            licenseLogger.Additivity = false;
            licenseLogger.AddAppender(licenseLogAppender);

            //Callback Logging
            var appenderCallback = new log4net.Appender.RollingFileAppender();
            appenderCallback.Name = "CallbackLogAppender";
            appenderCallback.Encoding = System.Text.Encoding.UTF8;
            appenderCallback.File = LongPath.Path.Combine(HedgeSettings.SettingProvider.Instance.HedgeApplicationDataFolder, "HedgeCallback.log");
            appenderCallback.Layout = layoutCallback;
            appenderCallback.MaxSizeRollBackups = 0;
            // Rolls once per process start, and with zero backups the previous run's callback log
            // is not kept.
            appenderCallback.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Once;
            appenderCallback.StaticLogFileName = true;
            appenderCallback.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
            appenderCallback.ActivateOptions();

            log4net.Repository.Hierarchy.Logger callbackLogger = log4net.LogManager.GetLogger("CallbackLogger").Logger as log4net.Repository.Hierarchy.Logger;
            System.Diagnostics.Debug.Assert(null != callbackLogger);
            callbackLogger.Additivity = false;
            callbackLogger.AddAppender(appenderCallback);

            // Marks the repository as configured, since its appenders are added in code rather
            // than by a configurator.
            hierarchy.Configured = true;
        }

        #endregion Construction

        #region Event Handler

        /// <summary>
        /// Async void startup handler; each awaited call gives control back to the dispatcher, and
        /// all exits go through Shutdown because of the explicit shutdown mode.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Makes every FrameworkElement default to the current culture's language, so bound
            // numbers and dates are formatted for the user; it must run before any element is
            // created.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // The arguments as one string
            var arguments = String.Empty;

            // Joins the arguments with spaces, e.g. Args ["a", "b"] gives "a b " and, after the
            // trim below, "a b".
            for (var i = 0; i < e.Args.Length; i++)
            {
                arguments += e.Args[i] + " ";
            }

            arguments = arguments.Trim();

            m_Logger.Info("Hedge instanciated " + DateTime.Now + " " + (arguments.Length == 0 ? "without arguments" : "with arguments: " + arguments));

            var showHedge = false;

            //Start RalleLor service
            if (RalleLorProvider.Instance.ServiceState == ServiceState.Stopped)
                await RalleLorProvider.Instance.StartServiceASync();

            // Exact match, so this restart wait path is taken only when "waitforshutdown" is the
            // sole argument.
            if (arguments == "waitforshutdown")
            {
                var timeSpan = TimeSpan.FromSeconds(1);

                // Up to 10 attempts with a 1 second pause after each failure, so a restart waits
                // about 10 seconds at most for the previous instance to release the mutex.
                for (var i = 0; i < 10 && !m_OwnsApplicationMutex; i++)
                {
                    // With initiallyOwned true, ownership is granted only when this call creates
                    // the mutex, so the out flag means "no other instance holds it".
                    m_ApplicationMutex = new Mutex(true, "b2fad2ff-a8b9-47d2-8031-ec01da977a24", out m_OwnsApplicationMutex);
                    if (!m_OwnsApplicationMutex)
                    {
                        // The failed handle is disposed before retrying; keeping it open would
                        // keep the named mutex alive, and later attempts could never create it.
                        m_ApplicationMutex.Dispose();
                        await Task.Delay(timeSpan);
                    }
                    m_Logger.Info("Waiting for Hedge instance to shut down");
                }

                // Setting showHedge here makes the non-owner branch below skip focusing and
                // forwarding and simply shut down.
                if (!m_OwnsApplicationMutex)
                {
                    showHedge = true;
                    m_Logger.Info("Restart Hedge failed");
                    log4net.LogManager.GetLogger("CallbackLogger").Info("Restart Hedge failed");
                }
                else
                {
                    // Clears "waitforshutdown" so it is not queued as a command by AddCommands
                    // below.
                    arguments = String.Empty;
                    log4net.LogManager.GetLogger("CallbackLogger").Info("Restart Hedge");
                }
            }
            else
            {
                // A normal start makes a single attempt; if another instance holds the mutex, this
                // process takes the non-owner branch.
                m_ApplicationMutex = new Mutex(true, "b2fad2ff-a8b9-47d2-8031-ec01da977a24", out m_OwnsApplicationMutex);

            }

            // Owner path, in order: verify assemblies, queue the arguments, check the license,
            // activate it when needed, then stop if no license remains, before any window is
            // built.
            if (m_OwnsApplicationMutex)
            {
                // Verify that the assemblies that the current assembly uses have not been modified
                SecurityHelper.VerifyAssemblies();

                // Analyze the arguments and add commands to queue
                CommandAutomationProvider.Instance.AddCommands(arguments);

                //Check license
                await LimeLMProvider.Instance?.CheckLicense();

                //Check if login is neseccary and show dialog
                if (SettingProvider.Instance.Feature_FloatingLicenses && 
                    SettingProvider.Instance.SoftActivationState == SoftActivationState.Soft &&
                    !LimeLMProvider.Instance.ActivationsInUse)
                {
                    // Activation runs only with floating licenses enabled, a soft activation state
                    // and no activations in use.
                    await LimeLMProvider.Instance.ActivateLicense();
                }                

                //Check if license is valid or show license invalid error message
                if (SettingProvider.Instance.LicenseState == LicenseState.None)
                {
                    MessageBox.Show(Hedge.LicenseInvalidErrorDescription, Hedge.LicenseInvalidErrorTitle);
                    // The return stops startup here, so no main window is created without a
                    // license.
                    Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                    return;
                }               

                // Process the command queue
                m_Logger.Info("Starting new Hedge instance " + (e.Args.Length == 0 ? "without arguments" : $"with arguments: {arguments}"));

                // The queued commands run before the main window exists; a false result leads to
                // the shutdown in the else branch.
                if (CommandAutomationProvider.Instance.ProcessCommands())
                {
                    MainWindow hedge = null;
                    try
                    {
                        // Create the MainWindow
                        hedge = new MainWindow();
                    }
                    catch (FileNotFoundException)
                    {
                        // The download choice is paired with 1, the value compared here; any other
                        // result only shuts down.
                        if (1 == AlertDialog.ShowCustomDialog(null, Hedge.LicenseGeneralError, Hedge.LoadErrorDescription, new[]
                        {
                            new Tuple<string, bool, int>(Hedge.AlertQuit, false, 0),
                            new Tuple<string, bool, int>(Hedge.AlertDownloadInstaller, true, 1),
                        }))
                        {
                            Process.Start(Constants.HEDGE_INSTALLER);
                        }

                        //Shutdown application
                        Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                    }

                    // The window is null only when its construction threw FileNotFoundException
                    // above.
                    if (hedge != null)
                    {
                        // The new MainWindow is the first window created, so WPF has already made
                        // it Current.MainWindow, which receives the professional or standard icon.
                        Current.MainWindow.Icon = SettingProvider.Instance.LicenseType == LicenseType.Professional ? UIDefines.AppIconPro : UIDefines.AppIcon;

                        //Check if windows should be opened
                        OnboardingLogic.ShowOnboardingOnStartup(LimeLMProvider.Instance.LicenseInformation, LimeLMProvider.Instance.AllowedVersion, out var onBoardingArguments, (licenseKey) => { return hedge.ActivateLicense(licenseKey); });

                        //Add commands to CommandAutomation
                        CommandAutomationProvider.Instance.AddCommands(onBoardingArguments,true);

                        // Process the command queue
                        if (!CommandAutomationProvider.Instance.ProcessCommands())
                        {
                            // Onboarding commands are processed in a second pass; a false result
                            // shuts down without showing the window.
                            Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                        }
                        else
                        {
                            // Set the Owner of the CommandAutomation to the MainWindow, which probably makes sense ;-)
                            CommandAutomationProvider.Instance.Owner = hedge;

                            //Show hedge if not already/still open
                            if (arguments.Contains("showHedge=False"))
                                hedge.WindowState = WindowState.Minimized;

                            // Shown after CommandAutomation's Owner is set; with "showHedge=False"
                            // it is shown minimized.
                            hedge.Show();
                        }
                    }
                }
                else
                {
                    Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                }

                // Recorded on every owner path that passes the license check, including those that
                // requested shutdown above.
                EventLogging.EventLogsProvider.Instance.AppStarted();
            }
            else
            {                
                // Non-owner path: this process never keeps running; it hands control to the
                // instance that holds the mutex.
                if (!showHedge)
                {
                    //Activate running instance of Hedge
                    if (!arguments.Contains("showHedge=False"))
                    {
                        // Looks for processes with the same name, skips its own id and focuses the
                        // first other one; the loop ends after that first attempt, whether it
                        // succeeds or throws.
                        var processes = Process.GetProcessesByName(m_Current.ProcessName);
                        foreach (var process in processes)
                        {
                            var processId = process.Id;
                            var myId = m_Current.Id;

                            if (processId == myId)
                                continue;

                            m_Logger.Info("Activating running Hedge instance " + (arguments.Length == 0 ? "without arguments" : $"with arguments: {arguments}"));
                            try
                            {
                                WindowFocus.FocusWindow(process.MainWindowHandle);
                                break;
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.CaptureException(ex);
                                m_Logger.Error($"Exception occured while activating running Hedge instance. Error: {ex.Message}");
                                break;
                            }
                        }
                    }

                    // Send the arguments to another already running instance of Hedge; FROM HERE WE LEAVE THE RUNNING HEDGE INSTANCE
                    if (!String.IsNullOrWhiteSpace(arguments))
                    {
                        // Arguments are forwarded only when non-blank; an empty start just focuses
                        // the running instance and exits.
                        CommandAutomationProvider.SendArgumentsToRunningInstance(arguments);
                    }

                    // Shuts down after forwarding, whether or not a running process was found and
                    // focused.
                    Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                }
                else
                {
                    // Reached after the restart wait timed out; nothing is focused or forwarded.
                    Application.Current?.Dispatcher.Invoke(Application.Current.Shutdown);
                }
            }
        }
#pragma warning restore SA1649

        /// <summary>
        /// Only the owner closes the mutex handle, which lets a process waiting in the restart loop
        /// create the mutex and take ownership.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // A non-owner may also hold a mutex handle, but this check skips it, so only the owner
            // logs and closes it.
            if (m_OwnsApplicationMutex)
            {
                m_Logger.Info("Free Hedge mutex");
                m_ApplicationMutex?.Close();
                m_ApplicationMutex?.Dispose();
            }

            m_Logger.Info("Shutdown Hedge instance");
        }

        #endregion Event Handler

        #region Main

        /// <summary>
        /// WPF needs an STA thread; the using block disposes the Sentry SDK after Run returns, once
        /// the application has shut down.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Every event Sentry is about to send passes through BeforeSend, so
            // ShowSentryCrashDialog decides whether it is sent at all.
            var SentryOptions = new SentryOptions
            {
                Dsn = global::Resources.Constants.SENTRY_URL,
                StackTraceMode = StackTraceMode.Original
            };

            // Set Sentry's CrashHandler, for UnhandledExceptions
            SentryOptions.BeforeSend = (sentryEvent) =>
            {
                return ShowSentryCrashDialog(sentryEvent);
            };

            using (SentrySdk.Init(SentryOptions))
            {
                var application = new App();
                application.InitializeComponent();
                application.Run();
            }
        }

        #endregion Main

        /// <summary>
        /// Returns the event to send it or null to drop it; it sends the event without asking when
        /// the first exception carries "NoAlert", and otherwise only when the dialog returns
        /// details.
        /// </summary>
        private static SentryEvent ShowSentryCrashDialog(SentryEvent sentryEvent)
        {
            // An event whose first exception has a "NoAlert" data entry skips the dialog and is
            // sent unchanged.
            if (sentryEvent.SentryExceptions != null && (sentryEvent.SentryExceptions as List<SentryException>).Count > 0 && (sentryEvent.SentryExceptions as List<SentryException>).First().Data.TryGetValue("NoAlert", out var noAlert) == true)
            {
                return sentryEvent;
            }
            List<string> details = null;

            try
            {
                if (Current != null)
                {
                    // When an Application exists the dialog is shown through its Dispatcher, so it
                    // runs on the UI thread even if the event was raised on another thread.
                    details = Current.Dispatcher.Invoke(() => { return details = ShowSentryFeedbackDialog(); });
                }
                else
                {
                    details = ShowSentryFeedbackDialog();
                }
            }
            catch (Exception ex)
            {
                // If the dialog itself fails, the event is still sent, tagged with the dialog's
                // exception message and stack trace.
                sentryEvent.SetTag("Alert", "error");
                sentryEvent.SetTag("Exception", ex.Message);
                sentryEvent.SetTag("StackTrace", ex.StackTrace);
                return sentryEvent;
            }

            // The details are read by position: index 0 is the email, index 1 is the description
            // and the last entry is the checkbox value as text.
            if (details != null)
            {
                sentryEvent.SetTag("Alert", "true");

                try
                {
                    SentrySdk.ConfigureScope(scope =>
                   {
                       // The scope outlives this event, so any attachment from an earlier event is
                       // cleared before the current choice is applied.
                       scope.ClearAttachments();
                       // The checkbox value is compared to "True" ignoring case; any other text
                       // records the event without the attachment.
                       if (details.Last().Equals("True", StringComparison.InvariantCultureIgnoreCase))
                       {
                           //Add attachment only if user wants it
                           SentryAttachment sentryAttachment = new SentryAttachment();
                           scope.AddAttachment(new Sentry.Attachment(AttachmentType.Default, sentryAttachment, sentryAttachment.FileName, ""));
                           sentryEvent.SetTag("Attachment", "true");
                       }
                       else
                           sentryEvent.SetTag("Attachment", "false");
                   });
                }
                catch (Exception ex)
                {
                    // A failing attachment step does not stop feedback capture; each step has its
                    // own try block and only adds tags on failure.
                    sentryEvent.SetTag("Attachment", "error");
                    sentryEvent.SetTag("Exception", ex.Message);
                    sentryEvent.SetTag("StackTrace", ex.StackTrace);
                }

                try
                {
                    // Feedback is captured after the attachment step and marked with the Feedback
                    // tag only if no exception occurs.
                    CaptureUserFeedback(sentryEvent, details);
                    sentryEvent.SetTag("Feedback", "true");
                }
                catch (Exception ex)
                {
                    sentryEvent.SetTag("Feedback", "error");
                    sentryEvent.SetTag("Exception", ex.Message);
                    sentryEvent.SetTag("StackTrace", ex.StackTrace);
                }

                return sentryEvent;
            }
            else
            {
                return null;
            }

            //the sentryEvent will not be sent to Sentry if we return null
            //we only want to return the event to send it to sentry if user has explicitly opted in
        }

        /// <summary>
        /// Sends the user's description as feedback linked to the event by its EventId, with an
        /// email if one is known.
        /// </summary>
        private static void CaptureUserFeedback(SentryEvent sentryEvent, List<string> details)
        {
            string email = null;
            // If both the typed email and the license email are empty, no User is set and the
            // feedback is sent with a null email.
            if (!string.IsNullOrEmpty(details[0]) || !string.IsNullOrEmpty(LimeLM.LimeLMProvider.Instance.LicenseInformation.Email))
            {
                try
                {
                    //if the user has entered an email user that one
                    //if no email was provided use the license email if one exits (Trial licenses (generic mac addresses) will have no information)
                    email = !string.IsNullOrEmpty(details[0]) ? details[0] : LimeLM.LimeLMProvider.Instance.LicenseInformation.Email;
                    sentryEvent.User = new User
                    {
                        Email = email
                    };
                }
                catch { }
            }
            // details[1] is the crash description, and email is null when no email was available.
            SentrySdk.CaptureUserFeedback(new UserFeedback(sentryEvent.EventId, null, email, details[1]));
        }

        /// <summary>
        /// Builds the crash dialog: an email field prefilled from the license information, a
        /// description field and a checkbox for logs that starts checked; the result is the list
        /// read by ShowSentryCrashDialog.
        /// </summary>
        private static List<string> ShowSentryFeedbackDialog()
        {
            return new MultipleInputDialog()
                        .AddInput(InputDialog.LabelTextInputType.Email, Hedge.CueBannerEmail, LimeLM.LimeLMProvider.Instance.LicenseInformation.Email)
                        .AddInput(InputDialog.LabelTextInputType.FilePathProposition, Hedge.CueBannerDescribeCrash, string.Empty)
                        .AddCheckbox(Hedge.AddLoggingToCrashReport, true)
                        .ShowDialog(null, Hedge.UnexpectedErrorTitle, Hedge.UnexpectedErrorDescription, Hedge.AlertSend, Hedge.AlertDontSend);
        }
    }
}
