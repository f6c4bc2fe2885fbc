/*
 * Main application window that binds the transfer engine's drive, source, destination, transfer
 * and clip-review collections to the views, and switches between the disk view and the transfer
 * view as those collections change. The constructor sets the UI culture, builds the XAML, attaches
 * to the engine and subscribes to alert events. Window_Loaded then registers the UI delegates that
 * command automation and the engine call back into, and hooks the license provider's change and
 * deactivation events. Licensing onboarding, update checks, settings and about dialogs are kept as
 * single instances and marshalled onto the Dispatcher when raised from other threads. Quitting
 * always goes through CancelAllJobsAndQuit, which saves settings, exits the engine and only then
 * lets Window_Closing allow the close.
 */
using BusinessLogic;
using BusinessLogic.Engine;
using CommandAutomation;
using RalvaRel.Review;
using ExecutionLogging;
using HedgeSettings;
using RalvaRel.Dialogs;
using RalvaRel.Interface;
using RalvaRel.Theme;
using RalvaRel.Utilities;
using RalvaRel.Utilities.Notification;
using LimeLM;
using MediaEngine;
using Onboarding;
using Resources.Types;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utilities.Browser;
using Utilities.Collection;
using Utilities.FileSystem;
using WPFLocalizeExtension.Engine;
using Sparkle;
using Sparkle.Extensions;
using System.Windows.Threading;
using IBusinessLogic.Alert;
using IBusinessLogic.Interface;
using IBusinessLogic.Entities;
using Localization;

namespace RalvaRel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One static logger for the class, named after the declaring type found by reflection.
        /// </summary>
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Member variables
        /// <summary>
        /// Backing field for CurrentView; write it through the property so bindings receive
        /// PropertyChanged.
        /// </summary>
        private ViewType m_CurrentView = ViewType.DISKVIEW;

        /// <summary>
        /// Single About window instance; M_AboutDialog_Closed sets it back to null so the next
        /// request creates a new one.
        /// </summary>
        private AboutDialog m_AboutDialog;
        /// <summary>
        /// Latest deactivation alert, created by DeactivatedAlertEvent and hidden and cleared by
        /// DeactivatedEvent; only the most recent alert is tracked.
        /// </summary>
        private AlertDialog m_DeactivationAlert;
        /// <summary>
        /// Guard for CheckForUpdates so that a second call made while one is still awaiting its
        /// Dispatcher operation does nothing.
        /// </summary>
        private bool m_ProcessingUpdateCheck = false;
        /// <summary>
        /// Commands handed to the overloaded constructor.
        /// </summary>
        private List<Command> m_Commands;
        /// <summary>
        /// Set when a license change arrives during a transfer; the EngineState handler shows the
        /// license onboarding once the engine leaves TRANSFERRING and then clears it.
        /// </summary>
        private bool m_ShowLicenseOnboardingOnIdle;
        /// <summary>
        /// Single settings window instance; SettingsDialog_Closed disposes it and sets this to
        /// null.
        /// </summary>
        private SettingsDialog m_SettingsDialog;
        private Visibility m_DebugMenuVisibility;

        /// <summary>
        /// Backing field for ClipReviewCount, kept in step with the engine's ClipReviews
        /// collection.
        /// </summary>
        private int m_ClipReviewCount = 0;
        /// <summary>
        /// Becomes true only after CancelAllJobsAndQuit finishes; until then Window_Closing cancels
        /// every close request.
        /// </summary>
        private bool m_QuitCompleted = false;

        #endregion Member variables

        #region Constructor

        /// <summary>
        /// Chains to the parameterless constructor, so the whole window setup runs first and the
        /// commands are stored afterwards.
        /// </summary>
        public MainWindow(List<Command> commands) : this()
        {
            this.m_Commands = commands;
        }

        /// <summary>
        /// Field initializer, so it is captured when the object is created, before either
        /// constructor body runs.
        /// </summary>
        private DateTime m_MainWindowInitialzed = DateTime.Now;

        /// <summary>
        /// Order matters here: the culture must be set before InitializeComponent so localized XAML
        /// strings resolve in it, and named elements such as DropZoneSources only exist after
        /// InitializeComponent.
        /// </summary>
        public MainWindow()
        {
            // Because of a PresentationCore issue for x64, x86 projects we have to use a different way than what is presented here:
            // http://stackoverflow.com/questions/3321127/c-sharp-wpf-how-to-change-the-locale-of-the-application-xaml-text
            // So we have to set default UI culture here and not in App.xaml.cs
            string language = HedgeSettings.SettingProvider.Instance.GetSetting("CurrentLanguage").GetValue<string>();

            // A missing or empty CurrentLanguage setting leaves the default culture in place.
            if (!string.IsNullOrEmpty(language))
            {
                // The CultureInfo constructor throws CultureNotFoundException for a name it does
                // not know, which would stop window construction.
                CultureInfo cultureInfo = new CultureInfo(language);
                LocalizeDictionary.Instance.Culture = cultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            }

            m_Logger.Debug(string.Format("Culture was set to {0}", LocalizeDictionary.Instance.Culture));
            // Creates the named controls that every following statement and the engine binding
            // use.
            InitializeComponent();

            m_Logger.Info("Application started");

            // Drop zone captions come from the localized resource strings, now resolved in the
            // culture chosen above.
            DropZoneSources.Description = Hedge.DropZoneSource;
            DropZoneDestinations.Description = Hedge.DropZoneDestination;

            ResetSessionVariables();
            // Passing false loads drives without resetting the engine's current drive state.
            AttachToLANRINIAEngine(false);

            // Business-logic alerts are shown through BusinessLogic_AlertEvent for the lifetime of
            // the window.
            LANRINIAAlertProvider.Instance.AlertEvent += BusinessLogic_AlertEvent;

            // The window always starts on the disk view.
            ShowDiskView();

            ((IViewPanel)PaneDiskView).SwitchPaneClicked += DiskView_SwitchPaneClicked;
            ((IViewPanel)TransferView).SwitchPaneClicked += TranserView_SwitchPaneClicked;


            // Goes through the property so any binding on the debug menu sees the collapsed state.
            this.DebugMenuVisibility = Visibility.Collapsed;
        }

        private void ResetSessionVariables()
        {
        }

        /// <summary>
        /// With no buttons, shows a plain OK alert, modal when showAsDialog is true; with buttons,
        /// shows a non-blocking alert that carries the button tuples, the timeout and the action
        /// used when the timeout runs out.
        /// </summary>
        private void BusinessLogic_AlertEvent(object sender, string title, string description, bool showAsDialog, Tuple<string, bool, Action, bool>[] buttons, int timeout, Action defaultAction)
        {
            // This is simply for showing the information in the UI
            if (buttons == null) // As each button have an optionoption of showing a checkbox... this shows the old way
            {
                if (showAsDialog)
                {
                    // ShowDialog blocks this handler until the user closes the alert.
                    AlertDialog.ShowDialog(this, title, description, MessageBoxButton.OK);
                }
                else
                {
                    AlertDialog.Show(this, title, description, MessageBoxButton.OK);
                }
            }
            else
            {
                // The buttons form lets each tuple carry its own label, flags and callback, so
                // showAsDialog is not consulted in this branch.
                AlertDialog.Show(this, title, description, buttons, timeout, defaultAction);
            }
        }

        #endregion Constructor

        #region Property changed event declaration

        /// <summary>
        /// Raised by NotifyPropertyChanged for CurrentView, DebugMenuVisibility and
        /// ClipReviewCount.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Property changed event declaration

        #region View enum and proporty declaration

        /// <summary>
        /// View shown in the centre pane; the setter raises PropertyChanged on every assignment,
        /// even when the value does not change.
        /// </summary>
        public ViewType CurrentView
        {
            get
            {
                return m_CurrentView;
            }
            set
            {
                m_CurrentView = value;
                this.NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// Visibility of the debug menu, set to Collapsed by the constructor.
        /// </summary>
        public Visibility DebugMenuVisibility
        {
            get
            {
                return m_DebugMenuVisibility;
            }
            set
            {
                m_DebugMenuVisibility = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Number of clip reviews shown in the UI; ClipReviews_CollectionChanged sets it.
        /// </summary>
        public int ClipReviewCount
        {
            get
            {
                return m_ClipReviewCount;
            }
            set
            {
                m_ClipReviewCount = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Reports the transport pane's MinHeight rather than its rendered height, and raises no
        /// change notification.
        /// </summary>
        public double TransportPaneHeight
        {
            get
            {
                return TransportPane.MinHeight;
            }
        }

        #endregion View enum and proporty declaration

        #region LANRINIAEngineInterface

        /// <summary>
        /// Binds the engine's collections as ItemsSource of the views and subscribes to its events
        /// before LoadDrives, so changes caused by loading already reach the handlers. Each call
        /// adds the handlers again; the constructor is its only caller here.
        /// </summary>
        private void AttachToLANRINIAEngine(bool resetDrives)
        {
            ((ISFIEngine)LANRINIAEngineProvider.Instance).PropertyChanged += ICopyEngine_PropertyChanged;
            ((ISFIEngine)LANRINIAEngineProvider.Instance).Transfers.CollectionChanged += Transfers_CollectionChanged;
            ((ISFIEngine)LANRINIAEngineProvider.Instance).UserAlertEvent += LANRINIAEngineInterface_UserAlertEvent;
            // The transfer list shows the engine's live Transfers collection;
            // Transfers_CollectionChanged reacts to the same collection.
            TransferView.TransferItemsControl.ItemsSource = ((ISFIEngine)LANRINIAEngineProvider.Instance).Transfers;
            // Drives that are not yet used as a source or destination are listed in the disk view.
            PaneDiskView.NodeItemsControl.ItemsSource = ((ISFIEngine)LANRINIAEngineProvider.Instance).Unused;
            ((ISFIEngine)LANRINIAEngineProvider.Instance).Unused.CollectionChanged += Unused_CollectionChanged;

            // Source and destination drop zones display the engine's Sources and Destinations
            // collections directly.
            DropZoneSources.NodeItemsControl.ItemsSource = ((ISFIEngine)LANRINIAEngineProvider.Instance).Sources;
            DropZoneDestinations.NodeItemsControl.ItemsSource = ((ISFIEngine)LANRINIAEngineProvider.Instance).Destinations;
            // The clip review pane lists the engine's ClipReviews; its count feeds
            // ClipReviewCount.
            ClipReviewPane.ClipReviewControl.ItemsSource = ((ISFIEngine)LANRINIAEngineProvider.Instance).ClipReviews;

            ((ISFIEngine)LANRINIAEngineProvider.Instance).ClipReviews.CollectionChanged += ClipReviews_CollectionChanged;
            ((ISFIEngine)LANRINIAEngineProvider.Instance).LoadDrives(resetDrives);
        }

        /// <summary>
        /// The engine can raise this off the UI thread, so Dispatcher.Invoke runs the alert on the
        /// UI thread and blocks the raising thread until the alert has been shown.
        /// </summary>
        private void LANRINIAEngineInterface_UserAlertEvent(object sender, string alertTitle, string alertDescription, Tuple<string, bool, Action>[] buttons, Tuple<bool, Action> alertOptOut)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (buttons == null)
                {
                    // No custom buttons means a single OK button; alertOptOut is passed along so
                    // the alert can offer its opt-out choice.
                    AlertDialog.Show(this, alertTitle, alertDescription, MessageBoxButton.OK, alertOptOut);
                }
                else
                {
                    AlertDialog.Show(this, alertTitle, alertDescription, buttons, alertOptOut);
                }
            }); 
        }
        #endregion LANRINIAEngineInterface


        #region UI events

        #region Center Pane Menu

        /// <summary>
        /// Menu button for the disk view.
        /// </summary>
        private void btnShowDiskView_Click(object sender, RoutedEventArgs e)
        {
            ShowDiskView();
        }

        /// <summary>
        /// Menu button for the transfer view; this goes through ShowTransferView's scrolling rules.
        /// </summary>
        private void btnShowProgressView_Click(object sender, RoutedEventArgs e)
        {
            ShowTransferView();
        }

        /// <summary>
        /// Asks the engine whether a transfer can start; a null result means it can, otherwise the
        /// reason is shown in a modal alert and false is returned.
        /// </summary>
        private bool TransferValidToStart()
        {
            IBusinessLogic.Entities.TransferStartFailureInformation.CanNotStartTransferInformation canNotStartInformation = ((ISFIEngine)LANRINIAEngineProvider.Instance).ValidateTransferPossible();
            if (canNotStartInformation != null)
            {
                AlertDialog.ShowDialog(
                                this,
                                Hedge.DialogFailedToStartTransferTitle,
                                canNotStartInformation.GetUserMessage(),
                                MessageBoxButton.OK
                                );
            }

            return canNotStartInformation == null;
        }



        #endregion Center Pane Menu

        #region Quit application
        /// <summary>
        /// While the engine is TRANSFERRING or VERIFYING the user must confirm with Yes; any other
        /// answer keeps the application running. In every other state quitting starts at once.
        /// </summary>
        public void CloseApplication(bool restart = false, bool showOnboardingOnQuit = true)
        {
            if (((ISFIEngine)LANRINIAEngineProvider.Instance).EngineState.In(EngineState.TRANSFERRING, EngineState.VERIFYING))
            {
                MessageBoxResult isClosing = AlertDialog.ShowDialog(this, Hedge.WarningOnQuitTitle, Hedge.WarningOnQuitDescription, MessageBoxButton.YesNo);
                if (isClosing == MessageBoxResult.Yes)
                {
                    CancelAllJobsAndQuit(restart, showOnboardingOnQuit);
                }
            }
            else
            {
                CancelAllJobsAndQuit(restart, showOnboardingOnQuit);
            }
        }

        /// <summary>
        /// Saves settings and asks the engine to exit in parallel, repeating both while the
        /// engine's Exit returns false. Afterwards it stores the onboarding flag, marks the quit as
        /// completed and shuts the application down.
        /// </summary>
        public async Task CancelAllJobsAndQuit(bool restart, bool showOnboardingOnQuit)
        {
            // Starts true so that the loop ends after one pass unless Exit reports false.
            bool userAckCloseLANRINIAEngine = true;
            do
            {
                List<Task> tasks = new List<Task>();

                // Settings are saved in every pass, before the engine's exit result is known.
                tasks.Add(HedgeSettings.SettingProvider.Instance.SaveSetting());

                tasks.Add(
                    Task.Run(() =>
                    {
                        // Exit runs on the thread pool so the UI thread stays free; its result is
                        // written to the captured variable and read only after WhenAll.
                        userAckCloseLANRINIAEngine = BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Exit();
                    }
                    )
                );

                // Both the settings save and the engine exit must finish before a restart is
                // attempted or the loop condition is checked.
                await Task.WhenAll(tasks);


                // Restart is requested by an update: if OnUpdateChosen reports that it does not
                // start another process itself, a new instance is started from the application's
                // assembly location. Because this sits inside the loop, it runs again in any
                // repeated pass.
                if (restart)
                {
                    try
                    {
                        // send our update event
                        var updateChosenStartsOtherProcess = SparkleProvider.Instance.UpdateContext.OnUpdateChosen();
                        if (!updateChosenStartsOtherProcess)
                        {
                            Process.Start(System.Windows.Application.ResourceAssembly.Location);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure here is only logged, so quitting continues even when the
                        // restart cannot happen.
                        m_Logger.Error("Exception in Updater.UpdateContext.OnUpdateChosen(): " + e.Message);
                    }
                }
            }
            while (userAckCloseLANRINIAEngine == false);

            // show overview on exit if enabled
            TempSettings.TempSettingsProvider.Instance.GetTempSetting("ShowOnboarding").SetValue(showOnboardingOnQuit);

            // Must be set before Shutdown, because Shutdown closes this window and Window_Closing
            // would otherwise cancel the close again.
            m_QuitCompleted = true;
            System.Windows.Application.Current.Shutdown();
        }
        #endregion Quit application

        #region KeyboardShortcuts

        /// <summary>
        /// Keyboard shortcut for the disk view.
        /// </summary>
        private void CommandBinding_Ctrl1(object sender, ExecutedRoutedEventArgs e)
        {
            m_Logger.Debug("User Pressed Ctrl+1");
            ShowDiskView();
        }

        /// <summary>
        /// Keyboard shortcut for the transfer view.
        /// </summary>
        private void CommandBinding_Ctrl2(object sender, ExecutedRoutedEventArgs e)
        {
            m_Logger.Debug("User Pressed Ctrl+2");
            ShowTransferView();
        }

        private void CommandBinding_CtrlL(object sender, ExecutedRoutedEventArgs e)
        {
            m_Logger.Debug("User Pressed Ctrl+L");
            // Creates the transfer log folder first so that Explorer opens an existing folder even
            // before any transfer has written a log.
            FileFolderHelper.CreateFolderIfNotExists(ExecutionLogging.ExecutionLog.TransferLogFolder);
            Process.Start("Explorer.exe", ExecutionLogging.ExecutionLog.TransferLogFolder);
        }

        private void CommandBinding_CtrlR(object sender, ExecutedRoutedEventArgs e)
        {
            m_Logger.Debug("User Pressed Ctrl+R");
            // Nothing is reset when there are no sources and no destinations; e.g. one source and
            // zero destinations gives 1 and goes on.
            if ((((ISFIEngine)LANRINIAEngineProvider.Instance).Sources.Count + ((ISFIEngine)LANRINIAEngineProvider.Instance).Destinations.Count) > 0)
            {
                // When the user has opted out of the ResetDisks confirmation, the reset happens
                // without asking.
                if (HedgeSettings.SettingProvider.Instance.GetSetting("AlertOptOut").GetValue<bool>("ResetDisks"))
                {
                    ((ISFIEngine)LANRINIAEngineProvider.Instance).ResetNodes();
                    ShowDiskView();
                }
                else
                {
                    // Runs only when the user ticks the opt-out choice; it stores the ResetDisks
                    // opt-out so later resets skip this alert.
                    Action alertOptOutCallback = new Action(() =>
                    {
                        HedgeSettings.SettingProvider.Instance.GetSetting("AlertOptOut").SetValue<bool>(true, "ResetDisks");
                    });
                    // The opt-out tuple starts unticked (false); only Yes resets the nodes and
                    // returns to the disk view.
                    MessageBoxResult msgBoxRes = AlertDialog.ShowDialog(this, Hedge.ResetAllDisksConfirmationTitle, Hedge.ResetAllDisksConfirmationDescription1 + "\n" + Hedge.ResetAllDisksConfirmationDescription2, MessageBoxButton.YesNo, new Tuple<bool, Action>(false, alertOptOutCallback));
                    if (msgBoxRes == MessageBoxResult.Yes)
                    {
                        ((ISFIEngine)LANRINIAEngineProvider.Instance).ResetNodes();
                        ShowDiskView();
                    }
                }
            }
        }

        /// <summary>
        /// Alt+F4 goes through the same confirmation path as the menu and the window close button.
        /// </summary>
        private void CommandBindingAltF4(object sender, ExecutedRoutedEventArgs e)
        {
            m_Logger.Debug("User Pressed Alt+F4");
            CloseApplication();
        }


        /// <summary>
        /// Starts a transfer only after validation passes, then refreshes the settings dialog's
        /// workflow if that dialog is open.
        /// </summary>
        public void CommandBinding_CtrlReturn(object sender, ExecutedRoutedEventArgs e)
        {
            m_Logger.Debug("User Pressed Ctrl+Return");
            if (TransferValidToStart())
            {
                LANRINIAEngineProvider.Instance.Transfer();
            }
            m_SettingsDialog?.RefreshWorkflow();
        }

        #endregion KeyboardShortcuts

        #region PropertyChanged

        /// <summary>
        /// The disk view's switch button leads to the transfer view.
        /// </summary>
        private void DiskView_SwitchPaneClicked(object sender, EventArgs e)
        {
            ShowTransferView();
        }

        /// <summary>
        /// The transfer view's switch button leads back to the disk view.
        /// </summary>
        private void TranserView_SwitchPaneClicked(object sender, EventArgs e)
        {
            ShowDiskView();
        }

        /// <summary>
        /// async void engine property handler; a null event argument gives a null PropertyName,
        /// which matches no case and does nothing.
        /// </summary>
        private async void ICopyEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e?.PropertyName)
            {
                case "DrivesLoaded":
                    // Pending automation commands are processed only once the engine reports that
                    // drives are loaded, so they act on a known set of drives.
                    if (((ISFIEngine)LANRINIAEngineProvider.Instance).DrivesLoaded)
                    {
                        // Command automation: Execute pending commands after start and drives loaded...
                        ((ICommandAutomation)CommandAutomationProvider.Instance).ProcessCommands();
                    }
                    break;
                case "EngineState":
                    // Handles a license onboarding that LicenseOrTrialChangedEvent postponed
                    // because a transfer was running.
                    if (m_ShowLicenseOnboardingOnIdle == true)
                    {
                        await Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // show onboarding license activation
                                if (LANRINIAEngineProvider.Instance.EngineState != EngineState.TRANSFERRING)
                                {
                                    // The onboarding returns command automation text, which is
                                    // added and processed right away; the activation callback goes
                                    // through ActivateLicense so it runs on the UI thread.
                                    string newCa = Onboarding.OnboardingLogic.ShowOnboardingForLicense(LimeLMProvider.Instance.LicenseInformation, 
                                                                                        LimeLMProvider.Instance.AllowedVersion,
                                                                                        this, 
                                                                                        async (string key) =>
                                                                                        {
                                                                                            return await ActivateLicense(key);
                                                                                        }
                                    );
                                    CommandAutomationProvider.Instance.AddCommands(newCa, true);
                                    ((ICommandAutomation)CommandAutomationProvider.Instance).ProcessCommands();
                                    // Cleared only after the onboarding was shown; if the engine
                                    // was transferring again the flag stays set for the next
                                    // EngineState change.
                                    m_ShowLicenseOnboardingOnIdle = false;
                                }
                            }),
                            Array.Empty<object>());
                    }
                break;
            }
        }

        #endregion PropertyChanged


        #region Menu events
        #region Help Menu

        /// <summary>
        /// Opens or brings forward the single About window.
        /// </summary>
        private void MenuItemAboutHege_Click(object sender, RoutedEventArgs e)
        {
            ShowAboutDialog();
        }

        private void MenuItemOpenHelpCenter_Click(object sender, RoutedEventArgs e)
        {
            // Opens the online help in the default browser.
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/docs");
        }

        private void MenuItemAskHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the default mail client with a prefilled support request; %0D%0A in the body
            // is an encoded line break.
            System.Diagnostics.Process.Start("mailto:offshoot@vendor.example?subject=Support request&body=Hi guys!%0D%0A%0D%0AI have a question...%0D%0A%0D%0A");
        }

        /// <summary>
        /// Manual update check from the Help menu, subject to the same guard as the ribbon.
        /// </summary>
        private void MenuItemCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            CheckForUpdates();
        }
        #endregion Help Menu

        /// <summary>
        /// Menu close uses the same confirmation path as Alt+F4.
        /// </summary>
        private void MenuItemCloseApplication_Click(object sender, RoutedEventArgs e)
        {
            CloseApplication();
        }
        /// <summary>
        /// The chosen language comes from the clicked menu item's DataContext; only a CultureInfo
        /// changes the localization culture, and neither the saved setting nor the default thread
        /// UI culture is updated here.
        /// </summary>
        private void MenuItemLanguage_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not null)
            {
                if (e.OriginalSource is not null)
                {
                    MenuItem menuItem = e.OriginalSource as MenuItem;

                    if (menuItem.DataContext is CultureInfo)
                    {
                        CultureInfo cultureInfo = (CultureInfo)menuItem.DataContext;
                        m_Logger.DebugFormat("Culture changed to: {0}", cultureInfo.DisplayName);
                        LocalizeDictionary.Instance.Culture = cultureInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the settings dialog on its License tab.
        /// </summary>
        private void MenuItemLicense_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingDialog("License");
        }

        /// <summary>
        /// Unsubscribes and disposes the closed dialog, then clears the field so the next
        /// ShowSettingDialog builds a new one.
        /// </summary>
        private void SettingsDialog_Closed(object sender, EventArgs e)
        {
            m_SettingsDialog.Closed -= SettingsDialog_Closed;
            m_SettingsDialog.Dispose();
            m_SettingsDialog = null;
        }
        
        /// <summary>
        /// Opens the default mail client with a prefilled bug report.
        /// </summary>
        private void MenuItemReportBug_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("mailto:offshoot@vendor.example?subject=Bug report&body=Hi guys!%0D%0A%0D%0AI would like to report a bug...%0D%0A%0D%0A");
        }

        /// <summary>
        /// Beta builds open a feedback web page; all other release types open a prefilled feedback
        /// email instead.
        /// </summary>
        public void MenuItemSendFeedback_Click(object sender, RoutedEventArgs e)
        {
            if (HedgeSettings.SettingProvider.Instance.AppReleaseType == ReleaseTypeEnum.BETA)
            {
                BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/beta-feedback");
            }
            else
            {
                System.Diagnostics.Process.Start("mailto:offshoot@vendor.example?subject=Feedback&body=Hi guys!%0D%0A%0D%0AI have some incredible usefull feedback...%0D%0A%0D%0A");
            }
        }

        /// <summary>
        /// Opens settings without choosing a tab, so the dialog keeps whatever tab it shows.
        /// </summary>
        private void MenuItemSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingDialog();
        }
        #endregion Menu events

        #region CommandAction

        /// <summary>
        /// Called by command automation, possibly off the UI thread; BeginInvoke queues opening the
        /// License tab and then starts the trial request for the given email.
        /// </summary>
        private void RequestTrialLicense(string email)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowSettingDialog("License");
                m_SettingsDialog.RequestTrialLicense(email);
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Dispatcher.Invoke runs InvokedActivateLicense on the UI thread and returns its Task,
        /// which is awaited after Invoke returns, so callers on any thread get the activation
        /// result.
        /// </summary>
        public async Task<bool> ActivateLicense(string key)
        {
            return await Dispatcher.Invoke(() =>
            {
                return InvokedActivateLicense(key);
            });
        }

        /// <summary>
        /// Opens the License tab, lets the settings dialog activate the key, then closes the
        /// dialog; any exception during activation is swallowed and gives false.
        /// </summary>
        private async Task<bool> InvokedActivateLicense(string key)
        {
            bool activationSucceeded = false;

            // This call will set License Tab as selected
            ShowSettingDialog("License");

            try
            {
                activationSucceeded = await m_SettingsDialog.ActivateLicense(key);
            }
            catch
            {
                // Do nothin
            }
            // The dialog may have been closed during the await, in which case
            // SettingsDialog_Closed has already set the field to null.
            if (!(m_SettingsDialog is null))
            {
                // Closing raises Closed, so SettingsDialog_Closed disposes the dialog and clears
                // the field.
                m_SettingsDialog.Close();
            }
            return activationSucceeded;
        }
        #endregion CommandAction



        #region Settings Dialog and Tabs
        /// <summary>
        /// Given to TransportPane as a delegate; BeginInvoke lets it be called from any thread
        /// without waiting for the dialog.
        /// </summary>
        private void InvokeShowSettingDialog(string selectedTab)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowSettingDialog(selectedTab);
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Keeps one settings window: the first call creates it, selects the tab and shows it, and
        /// later calls only select the tab and activate the existing window. Returns the window
        /// through its ISettingsDialog interface.
        /// </summary>
        public ISettingsDialog ShowSettingDialog(string selectedTab = "", string action = "")
        {
            if (m_SettingsDialog == null)
            {
                m_SettingsDialog = new SettingsDialog();
                // The Closed subscription lets the next call start fresh after the user closes the
                // window.
                m_SettingsDialog.Closed += SettingsDialog_Closed;
                m_SettingsDialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // The tab is chosen before Show so the window opens directly on it.
                SelectSettingsDialogTab(selectedTab);
                m_SettingsDialog.Show();
            }
            else
            {
                SelectSettingsDialogTab(selectedTab);
                m_SettingsDialog.Activate();
            }

            return m_SettingsDialog;
        }

        /// <summary>
        /// Tab names are matched case-insensitively through ToUpper, e.g. "License" becomes
        /// "LICENSE" and selects LicenseTab. A null or blank name keeps the current tab, while any
        /// other unknown name selects the General tab.
        /// </summary>
        private void SelectSettingsDialogTab(string selectedTab)
        {
            if (!string.IsNullOrWhiteSpace(selectedTab))
            {
                switch (selectedTab.ToUpper())
                {
                    case "TRANSFERS":
                        m_SettingsDialog.TransfersTab.IsSelected = true;
                        break;
                    case "ORGANIZE":
                        m_SettingsDialog.OrganizeTab.IsSelected = true;
                        break;
                    case "LICENSE":
                        m_SettingsDialog.LicenseTab.IsSelected = true;
                        break;
                    case "CONNECT":
                        m_SettingsDialog.ConnectTab.IsSelected = true;
                        break;
                    case "INTEGRATIONS":
                        m_SettingsDialog.IntegrationsTab.IsSelected = true;
                        break;
                    default:
                        m_SettingsDialog.GeneralTab.IsSelected = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps one About window: the first call creates and shows it, later calls bring the open
        /// one to the front.
        /// </summary>
        private AboutDialog ShowAboutDialog()
        {
            if (m_AboutDialog == null)
            {
                m_AboutDialog = new AboutDialog();
                m_AboutDialog.Closed += M_AboutDialog_Closed;
                m_AboutDialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                m_AboutDialog.Show();
            }
            else
            {
                m_AboutDialog.Activate();
            }

            return m_AboutDialog;
        }

        /// <summary>
        /// Clearing the reference lets ShowAboutDialog create a new window after this one closes.
        /// </summary>
        private void M_AboutDialog_Closed(object sender, EventArgs e)
        {
            m_AboutDialog = null;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, e.g. "CurrentView" when called
        /// from that setter.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Settings Dialog and Tabs

        /// <summary>
        /// Reloads drives with reset set to true.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            ((ISFIEngine)LANRINIAEngineProvider.Instance).LoadDrives(true);
        }

        /// <summary>
        /// Switches the centre pane to the disk view without any scrolling.
        /// </summary>
        public void ShowDiskView()
        {
            CurrentView = ViewType.DISKVIEW;
        }

        /// <summary>
        /// Scrolls only when coming from the disk view or when new transfers were added. New
        /// transfers scroll to the first new one; otherwise it scrolls to the first active one when
        /// that index is above 0. The view becomes TRANSFERVIEW in every case.
        /// </summary>
        public void ShowTransferView(bool showAddedTransfers = false)
        {
            if (CurrentView == ViewType.DISKVIEW || showAddedTransfers)
            {
                if (showAddedTransfers)
                {
                    ScrollToTransfer(LANRINIAEngineProvider.Instance.FirstNewTransferIndex);
                }
                else if (LANRINIAEngineProvider.Instance.FirstActiveTransferIndex > 0)
                {
                    ScrollToTransfer(LANRINIAEngineProvider.Instance.FirstActiveTransferIndex);
                }
            }

            CurrentView = ViewType.TRANSFERVIEW;
        }

        private void ScrollToTransfer(int index)
        {
            // Indexes are treated as 1-based with a fixed step per transfer, e.g. index 3 gives an
            // offset of (3 - 1) * 116 = 232 and index 1 gives 0.
            TransferView.ScrollViewer.ScrollToVerticalOffset((index - 1) * 116);
        }

        /// <summary>
        /// While any transfer exists, an Add moves to the transfer view scrolled to the new
        /// transfers and other changes keep the normal rules; once the list is empty the disk view
        /// is shown.
        /// </summary>
        private void Transfers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (((ISFIEngine)LANRINIAEngineProvider.Instance).Transfers.Count > 0)
            {
                ShowTransferView(e.Action == NotifyCollectionChangedAction.Add);
            }
            else
            {
                ShowDiskView();
            }
        }

        /// <summary>
        /// Returns to the disk view only when the engine reports new drives, so removals of unused
        /// drives leave the view as it is.
        /// </summary>
        private void Unused_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (((ISFIEngine)LANRINIAEngineProvider.Instance).HasNewDrives)
            {
                ShowDiskView();
            }
        }

        /// <summary>
        /// Shows the media engine download dialog modally over this window and logs whether it
        /// reported the install as done; the engine calls this through InstallMediaEngineDelegate.
        /// </summary>
        private void InstallMediaEngine()
        {
            Sparkle.LPME_DownloadProgressDialog downloadDialog = new Sparkle.LPME_DownloadProgressDialog(SparkleProvider.Instance.GetMediaEngineUpdater(null));
            m_Logger.Info("Media Engine was " + (downloadDialog.ShowDialog(this).Value ? "" : "not ") + "installed");
        }

        /// <summary>
        /// Mirrors the engine's clip review count; an empty collection gives 0.
        /// </summary>
        private void ClipReviews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (LANRINIAEngineProvider.Instance.ClipReviews.Count > 0)
            {
                ClipReviewCount = LANRINIAEngineProvider.Instance.ClipReviews.Count;
            }
            else
            {
                ClipReviewCount = 0;
            }
        }

        /// <summary>
        /// The first close request is cancelled and sent to CloseApplication, because quitting is
        /// asynchronous and may need confirmation. Once CancelAllJobsAndQuit sets m_QuitCompleted,
        /// Shutdown's own close goes through.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (m_QuitCompleted)
            {
                return;
            }
            // No sync dialogue... call async method..
            e.Cancel = true;
            CloseApplication();
        }

        /// <summary>
        /// async void load handler that adapts the window to small screens, registers the delegates
        /// and license events, deletes old Sentry log files, may start a media engine check, and
        /// may ask about a floating license in use elsewhere.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting Topmost on and then off raises the window above other windows once without
            // keeping it pinned on top.
            this.Topmost = true;  // important
            this.Topmost = false; // important

            if(System.Windows.SystemParameters.PrimaryScreenHeight < 800) // Closing controller software have a height of 719
            {
                // On a short screen the window is made 100 pixels shorter than the screen, e.g.
                // 720 gives a height of 620.
                this.Height = System.Windows.SystemParameters.PrimaryScreenHeight - 100;
                // Centres the window horizontally in the maximized working area.
                this.Left = ((System.Windows.SystemParameters.MaximizedPrimaryScreenWidth - this.Width) / 2);
                // Places the window above vertical centre; e.g. 700 working height and a 620
                // window give a Top of 80 / 2.8, about 28.6.
                this.Top = ((System.Windows.SystemParameters.MaximizedPrimaryScreenHeight-this.Height) / 2.8);
            }

            // Delegates are registered before the license hooks, since license onboarding can
            // process automation commands that call back into this window.
            AddUIDelegates();

            // Hook in to License api
            LimeLMProvider.Instance.LicenseOrTrialChangedEvent += LicenseOrTrialChangedEvent;
            // The change event is subscribed before the periodic check starts, so a result from
            // the first check is not missed.
            LimeLMProvider.Instance.CheckLicensePeriodically(); // Goes ASYNC and informs through OnLicenseOrTrialChanged(), if any pending activations was found...

            // Hook into Deactivated events and display alert
            LimeLMProvider.Instance.DeactivatedAlertEvent += DeactivatedAlertEvent;
            LimeLMProvider.Instance.DeactivatedEvent += DeactivatedEvent;

            // Old Sentry log files are deleted once per window load.
            RemoveSentryLoggingAttachments();

            // With a full license and at least one workflow preset that uses clip review, the
            // media engine is checked on the thread pool.
            if (HedgeSettings.SettingProvider.Instance.LicenseType == LicenseType.FULL)
            {
                if (IBusinessLogic.Entities.WorkFlow.WorkFlowProvider.Instance.Presets.Any(workFlow => workFlow.ClipReview != null))
                {
#pragma warning disable 4014
                    Task.Run(async () =>
                    {
                        return MediaEngineProvider.Instance.IsMediaEngineRunning();
                    });
#pragma warning restore 4014
                }
            }

            // User must acknowledge before active the machine
            if(HedgeSettings.SettingProvider.Instance.Feature_FloatingLicenses && HedgeSettings.SettingProvider.Instance.SoftActivationState == SoftActivationState.AVAILABLEONOTHERMACHINE)
            {
                await ShowSoftActivationAlert();
            }
        }

        /// <summary>
        /// Picks the localized title and text for SOFT or HARD deactivation, leaving both empty for
        /// other types, and queues a non-modal OK alert on the application dispatcher. The alert is
        /// stored so DeactivatedEvent can hide it.
        /// </summary>
        private void DeactivatedAlertEvent(object sender, DeactivationEventArgs e)
        {
            DeactivationType deactivationType = e.Deactivation;
            string title = string.Empty;
            string description = string.Empty;
            if (deactivationType == DeactivationType.SOFT)
            {
                title = Hedge.SoftDeactivationAlertTitle;
                description = Hedge.SoftDeactivationAlertDescription;
            }
            else if (deactivationType == DeactivationType.HARD)
            {
                title = Hedge.HardDeactivationAlertTitle;
                description = Hedge.HardDeactivationAlertDescription;
            }
            // Application.Current can be null during shutdown, in which case no alert is queued.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
            {
                m_DeactivationAlert = new AlertDialog(this,
                                        title,
                                        description,
                                        new Tuple<string, bool, int>[]
                                        {
                                            new Tuple<string, bool, int>(Hedge.AlertOk, false, 0)
                                        },
                                        alertOptOut: null,
                                        dropShadow: false);
                m_DeactivationAlert.Show();
            }),
            priority: DispatcherPriority.Normal);
        }

        /// <summary>
        /// Hides and forgets the current deactivation alert on the UI thread; if none is stored
        /// nothing happens.
        /// </summary>
        private void DeactivatedEvent(object sender, DeactivationEventArgs e)
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (m_DeactivationAlert != null)
                    {
                        m_DeactivationAlert.Hide();
                        m_DeactivationAlert = null;
                    }
                }),
            priority: DispatcherPriority.Normal);
        }

        /// <summary>
        /// Asks the user whether to move the activation here, buy more activations or cancel, acts
        /// on the answer, then shows any license error left over.
        /// </summary>
        public async Task ShowSoftActivationAlert()
        {
            string key = LimeLMProvider.Instance.ProductKey;

            // ShowCustomDialog returns the integer of the chosen button: 0 move here, 1 add
            // activations, 2 cancel.
            int res = AlertDialog.ShowCustomDialog(this,
                        Hedge.SoftActivationAlertTitle,
                        Hedge.SoftActivationAlertDescription,
                        new Tuple<string, bool, int>[]
                        {
                            new Tuple<string, bool, int>(Hedge.SoftActivationAlertButtonMoveHere, true, 0),
                            new Tuple<string, bool, int>(Hedge.SoftActivationAlertButtonAddActivations, true, 1),
                            new Tuple<string, bool, int>(Hedge.AlertCancel, false, 2),
                        }
            );

            switch (res)
            {
                case 0: // Move activation from other machines to this one. Key will (later) be passed to onActivationKeyAdded() as the active key
                    // All activations are removed first and this machine is activated only if that
                    // removal succeeded.
                    bool success = await LimeLMProvider.Instance.RemoveAllActivations(true);
                    // Reactivate on this machine where we just removed all prev activations
                    if (success)
                    {
                        await LimeLMProvider.Instance.ActivateLicense();
                    }
                    break;
                case 1: // Add additional activations (buy them through our store..)
                    // Opens the store page for this product key's activations and clears the
                    // pending soft activation.
                    BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.STORE_HOME + "/products/hedge/licenses/" + key + "/activations");
                    LimeLMProvider.Instance.IgnorePendingSoftActivation();
                    break;
                case 2: // Cancel activation without removing any activations on the other machines. No activation... demo mode
                    LimeLMProvider.Instance.IgnorePendingSoftActivation();
                    break;
            }

            // Runs for every answer, so an error from removal or activation is reported after the
            // dialog.
            ShowActivationErrorIfNeeded(key);
        }

        /// <summary>
        /// Does nothing when the license information reports LE_NONE. Otherwise it maps the error
        /// to a localized title and text and queues an alert on the dispatcher: offline errors add
        /// a More info button, missing activations offer manage, add or cancel, and every other
        /// error gets a plain OK dialog.
        /// </summary>
        private void ShowActivationErrorIfNeeded(string key = null)
        {
            if (LimeLMProvider.Instance.LicenseInformation.Error != LimeError.LE_NONE)
            {
                string title = string.Empty;
                string description = string.Empty;
                // An error value with no case here leaves title and description as empty strings.
                switch (LimeLMProvider.Instance.LicenseInformation.Error)
                {
                    case LimeError.LE_TRIAL_ERROR_NOT_ELEIGABLE:
                        title = Hedge.LicenseTrialActivationError;
                        description = Hedge.LicenseErrorNotEligible;
                        break;
                    case LimeError.LE_ERROR_INVALID_LICENSE:
                        title = Hedge.LicenseInvalidKey;
                        description = Hedge.LicenseErrorInvalidKey;
                        break;
                    case LimeError.LE_ERROR_EMPTY_LICENSE:
                        title = Hedge.LicenseInvalidKey;
                        description = Hedge.LicenseErrorInvalidKey;
                        break;
                    case LimeError.LE_ERROR_LICENSE_EXPIRED:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorExpired;
                        break;
                    case LimeError.LE_ERROR_BLOCKED:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorBlocked;
                        break;
                    case LimeError.LE_ERROR_ALREADY_ACTIVATED:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorAlreadyActivated;
                        break;
                    case LimeError.LE_ERROR_NO_ACTIVATIONS_LEFT:
                        title = Hedge.LicenseNoActivationLeftError;
                        description = Hedge.LicenseErrorNoActivationsLeft;
                        break;
                    case LimeError.LE_ERROR_ACTIVATING_PROJECT_LIC_FAILED:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorActivateProjectLicenseFailed;
                        break;
                    case LimeError.LE_ERROR_GENERAL_ERROR:
                        title = Hedge.LicenseGeneralError;
                        description = Hedge.LicenseErrorGeneral;
                        break;
                    case LimeError.LE_ERROR_CLIENT_SIDE_ERROR:
                        title = Hedge.LicenseActivationError;
                        // Client-side errors show the description supplied by the license library
                        // instead of a resource string.
                        description = LimeLMProvider.Instance.LicenseInformation.LimeErrorDescription;
                        break;
                    case LimeError.LE_ERROR_OFFLINE:
                        title = Hedge.LicenseOfflineError;
                        description = Hedge.LicenseErrorOffline;
                        break;
                    case LimeError.LE_NONE:
                        break;
                }

                if (LimeLMProvider.Instance.LicenseInformation.Error == LimeError.LE_ERROR_OFFLINE)
                {
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // More info returns 1 and OK returns 0.
                        int moreInfo = AlertDialog.ShowCustomDialog(this,
                                                                title,
                                                                description,
                                                                new Tuple<string, bool, int>[]
                                                                {
                                                                    new Tuple<string, bool, int>(Hedge.AlertMoreInfo, false, 1),
                                                                    new Tuple<string, bool, int>(Hedge.AlertOk, true, 0),
                                                                });

                        // Only More info opens the activation help page.
                        if (moreInfo == 1)
                        {
                            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/product/docs/activation");
                        }
                    }),
                    priority: DispatcherPriority.Normal);
                }
                else if (LimeLMProvider.Instance.LicenseInformation.Error == LimeError.LE_ERROR_NO_ACTIVATIONS_LEFT)
                {
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Returned values: 2 manages activations, 1 adds activations, 0 cancels.
                        var buttons = new Tuple<string, bool, int>[]
                        {
                             new Tuple<string, bool, int>(Hedge.AlertManageActivations, false, 2),
                             new Tuple<string, bool, int>(Hedge.AlertAddActivations, false, 1),
                             new Tuple<string, bool, int>(Hedge.AlertCancel, true, 0),
                        };

                        int res = AlertDialog.ShowCustomDialog(this, title, description, buttons);

                        if (res == 1)
                        {
                            // The store link is built from the key passed in, so callers without a
                            // key get a link with an empty key segment.
                            BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.STORE_HOME + "/products/hedge/licenses/" + key + "/activations");
                        }
                        else if (res == 2)
                        {
                            // A null login address is passed on as an empty string.
                            BrowserHelper.OpenInDefaultBrowser(SettingProvider.Instance.LICENSE_MANAGER_LOGIN ?? "");
                        }
                        else
                        {
                            // Cancel
                        }
                    }),
                    priority: DispatcherPriority.Normal);
                }
                else
                {
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Modal OK alert, queued so it does not run inside the caller's stack.
                        AlertDialog.ShowDialog(this, title, description, MessageBoxButton.OK);
                    }),
                    priority: DispatcherPriority.Normal);
                }
            }
        }

        /**
         *  Sentry logging saves log files to the application data folder with format Hedge_Sentry_yyyyMMdd.log
         *  These files are removed on startup
         */
        private void RemoveSentryLoggingAttachments()
        {
            try
            {
                // Lists files in the application data folder matching the Sentry log pattern; the
                // try wraps the whole loop, so one failed delete ends the run and only logs the
                // error.
                FileFolderHelper.GetFilesFromDirectory(HedgeSettings.SettingProvider.Instance.HedgeApplicationDataFolder, out var Files, out var _, out var _, false, "Hedge_Sentry_*.log");
                foreach (var s in Files)
                {
                    // LongPath.File is used for the delete rather than System.IO.File.
                    LongPath.File.Delete(s);
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error("Exception occured on deleting Sentry logging attachments: " + ex.Message);
            }
        }

        /// <summary>
        /// async void license handler that runs on the UI thread: during a transfer it only sets
        /// m_ShowLicenseOnboardingOnIdle, otherwise it shows the license onboarding and processes
        /// the commands it returns.
        /// </summary>
        private async void LicenseOrTrialChangedEvent(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            try
            {
                // Awaiting the dispatcher operation lets this handler catch the cancellation that
                // the awaited operation raises when it is aborted.
                await this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (LANRINIAEngineProvider.Instance.EngineState == EngineState.TRANSFERRING)
                    {
                        // postpone license info until user is idle.
                        m_ShowLicenseOnboardingOnIdle = true;
                    }
                    else
                    {
                        // Show/add license onboarding        
                        string newCa = Onboarding.OnboardingLogic.ShowOnboardingForLicense(LimeLMProvider.Instance.LicenseInformation,
                                                                        LimeLMProvider.Instance.AllowedVersion,
                                                                        this,
                                                                        async (string key) =>
                                                                        {
                                                                            return await ActivateLicense(key);
                                                                        }
                        );
                        // The second argument is true for every onboarding result passed to
                        // AddCommands in this window.
                        CommandAutomationProvider.Instance.AddCommands(newCa, true);
                        ((ICommandAutomation)CommandAutomationProvider.Instance).ProcessCommands();
                    }
                }),
                    Array.Empty<object>()
               );
            }
            catch (TaskCanceledException tce)
            {
                // A cancelled dispatcher operation is only logged, and the onboarding is not
                // retried.
                m_Logger.Error("TaskCanceledException in LicenseOrTrialChangedEvent: " + tce.Message);
            }
        }

        /// <summary>
        /// Hands this window's methods to command automation, the transport pane and the engine so
        /// they can drive the UI; called once from Window_Loaded.
        /// </summary>
        private void AddUIDelegates()
        {
            CommandAutomationProvider.Instance.CloseApplicationDelegate = CloseApplication;
            CommandAutomationProvider.Instance.ShowTransferViewDelegate = ShowTransferView;
            CommandAutomationProvider.Instance.RequestTrialLicenseDelegate = RequestTrialLicense;
            CommandAutomationProvider.Instance.ActivateLicenseDelegate = ActivateLicense;

            TransportPane.ShowSettingDialogDelegate = InvokeShowSettingDialog;
            LANRINIAEngineProvider.Instance.InstallMediaEngineDelegate = InstallMediaEngine;
        }

        /// <summary>
        /// Ribbon action by license state: NONSUBSCRIPTION shows the trial request onboarding;
        /// TRIAL or TRIALEXPIRED with updates available checks for updates; DEACTIVATED on LIVE or
        /// BETA checks for updates, or, on LIVE with none, opens the store; every other case opens
        /// the License tab.
        /// </summary>
        private void Ribbon_Click(object sender, RoutedEventArgs e)
        {
            if (HedgeSettings.SettingProvider.Instance.LicenseState == LicenseState.NONSUBSCRIPTION)
            {
                // The trial onboarding returns automation text that is queued and processed right
                // away.
                string newCa = Onboarding.OnboardingLogic.ShowOnboardingTrialRequest(this);
                CommandAutomationProvider.Instance.AddCommands(newCa, true);
                ((ICommandAutomation)CommandAutomationProvider.Instance).ProcessCommands();
            }
            else if (HedgeSettings.SettingProvider.Instance.LicenseState.In(LicenseState.TRIAL, LicenseState.TRIALEXPIRED) &&
                        HedgeSettings.SettingProvider.Instance.AvailableUpdatesCount > 0)
            {
                CheckForUpdates();
            }
            else if (HedgeSettings.SettingProvider.Instance.LicenseState == LicenseState.DEACTIVATED &&
                        (HedgeSettings.SettingProvider.Instance.AppReleaseType == ReleaseTypeEnum.LIVE ||
                        HedgeSettings.SettingProvider.Instance.AppReleaseType == ReleaseTypeEnum.BETA))
            {
                if (HedgeSettings.SettingProvider.Instance.AvailableUpdatesCount > 0)
                {
                    CheckForUpdates();
                }
                else
                {
                    if (HedgeSettings.SettingProvider.Instance.AppReleaseType != ReleaseTypeEnum.BETA)
                    {
                        // The store link carries the license email and a ref made from the
                        // lower-cased license state, e.g. DEACTIVATED gives "hfw-deactivated".
                        BrowserHelper.OpenInDefaultBrowser(HedgeSettings.SettingProvider.Instance.HEDGE_SERVER + "/store/hedge?email=" + LimeLMProvider.Instance.LicenseInformation.Email + "&ref=hfw-" + LimeLMProvider.Instance.LicenseInformation.LicenseState.ToString().ToLowerInvariant());
                    }
                }
            }
            else
            {
                ShowSettingDialog("License");
            }
        }

        /// <summary>
        /// Check for updates, owned by the UI
        /// </summary>
        private async void CheckForUpdates()
        {
            if (m_ProcessingUpdateCheck == false)
            {
                m_ProcessingUpdateCheck = true;

                // With no updates available the guard is set and released without showing
                // anything.
                if (HedgeSettings.SettingProvider.Instance.AvailableUpdatesCount > 0)
                {
                    await this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        string newCa = Onboarding.OnboardingLogic.ShowOnboardingForUpdates(LimeLMProvider.Instance.LicenseInformation, LimeLMProvider.Instance.AllowedVersion, this, async (string key) =>
                        {
                            return await ActivateLicense(key);
                        });

                        if (string.IsNullOrWhiteSpace(newCa))
                        {
                            // Empty onboarding text is the only case that starts the update; any
                            // other text is not used here.
                            SparkleProvider.Instance.UpdateToLatestVersion(Dispatcher);
                        }
                    }),
                        Array.Empty<object>()
                    );
                }

                // Released after the awaited dispatcher operation finishes, so repeated clicks
                // made meanwhile are ignored.
                m_ProcessingUpdateCheck = false;
            }
        }
        /// <summary>
        /// Sends a fixed sample toast notification with the logo path from settings; a failure is
        /// only logged.
        /// </summary>
        private void MenuSendToastNotification_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NotificationHelper.SendNotification(HedgeSettings.SettingProvider.Instance.OSVersion, "Hedge", "Drive done", "All transfers from Data are completed", new Uri(HedgeSettings.SettingProvider.Instance.CompleteLogoPath));
            }
            catch (Exception ex)
            {
                m_Logger.Error("Exception occured while trying to send a notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Brings the window back when a toast is activated: Dispatcher.Invoke runs it on the UI
        /// thread, restores a minimized window and activates it.
        /// </summary>
        public void ToastActivated()
        {
            this.Dispatcher.Invoke(() =>
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                this.Activate();
                m_Logger.Debug("The user activated the toast.");
            });
        }

        /// <summary>
        /// Flips the DiskStateVisible setting on each click.
        /// </summary>
        private void MenuVisibillityDiskState_Click(object sender, RoutedEventArgs e)
        {
            HedgeSettings.SettingProvider.Instance.DiskStateVisible = !HedgeSettings.SettingProvider.Instance.DiskStateVisible;
        }

        /// <summary>
        /// Shared mouse handler on drive entities that forwards to the drop zone matching the
        /// sender's type; a sender of neither type is ignored.
        /// </summary>
        private void NodeEntity_MouseMove(object sender, MouseEventArgs e)
        {
            if(sender is SourceNodeEntity)
            {
                DropZoneSources.NodeEntity_MouseMove(sender, e);
            }
            if (sender is DestinationNodeEntity)
            {
                DropZoneDestinations.NodeEntity_MouseMove(sender, e);
            }
        }

        /// <summary>
        /// Forwards the button press to the matching drop zone, in the same way as
        /// NodeEntity_MouseMove.
        /// </summary>
        private void NodeEntity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is SourceNodeEntity)
            {
                DropZoneSources.NodeEntity_MouseLeftButtonDown(sender, e);
            }
            if (sender is DestinationNodeEntity)
            {
                DropZoneDestinations.NodeEntity_MouseLeftButtonDown(sender, e);
            }
        }

        /// <summary>
        /// Drag feedback is forwarded to the drop zone that owns the dragged entity.
        /// </summary>
        private void NodeEntity_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (sender is SourceNodeEntity)
            {
                DropZoneSources.NodeEntity_GiveFeedback(sender, e);
            }
            if (sender is DestinationNodeEntity)
            {
                DropZoneDestinations.NodeEntity_GiveFeedback(sender, e);
            }
        }

        /// <summary>
        /// Sources are ejected at once without confirmation.
        /// </summary>
        private void MenuItemEjectSources_Click(object sender, RoutedEventArgs e)
        {
            ((ISFIEngine)LANRINIAEngineProvider.Instance).EjectDisks(true, false);
        }

        private void MenuItemEjectDestinations_Click(object sender, RoutedEventArgs e)
        {
            // Despite its name, this action runs when the Eject button is chosen and ejects only
            // the destinations.
            Action alertOptOutCallback = new Action(() =>
            {
                ((ISFIEngine)LANRINIAEngineProvider.Instance).EjectDisks(false, true);
            });

            // The Cancel button carries no action, so cancelling does nothing.
            AlertDialog.Show(this, Hedge.WarningOnEjectDestinationsTitle,
                                        Hedge.WarningOnEjectDestinationsDescription,
                                        buttons: new Tuple<string, bool, Action>[] { 
                                            new Tuple<string, bool, Action>(Hedge.AlertButtonEjectDisks, true, alertOptOutCallback),
                                            new Tuple<string, bool, Action>(Hedge.AlertCancel, false, null)
                                        });
        }

        private void MenuItemEjectAllDisks_Click(object sender, RoutedEventArgs e)
        {
            // Ejects sources and destinations, passing a third flag set to true that the other
            // eject calls leave out.
            Action alertOptOutCallback = new Action(() =>
            {
                ((ISFIEngine)LANRINIAEngineProvider.Instance).EjectDisks(true, true, true);
            });

            AlertDialog.Show(this, Hedge.WarningOnEjectAllDisksTitle,
                                        Hedge.WarningOnEjectAllDisksDescription,
                                        buttons: new Tuple<string, bool, Action>[] {
                                            new Tuple<string, bool, Action>(Hedge.AlertButtonEjectDisks, true, alertOptOutCallback),
                                            new Tuple<string, bool, Action>(Hedge.AlertCancel, false, null)
                                        });
        }

        private void MenuItemResetIgnoredDisks_Click(object sender, RoutedEventArgs e)
        {
            // The reset runs only when the confirm button is chosen.
            Action alertOptOutCallback = new Action(() =>
            {
                this.ResetIgnoredDisks();
            });

            AlertDialog.Show(this, Hedge.WarningOnResetIgnoredDisksTitle,
                                        Hedge.WarningOnResetIgnoredDisksDescription,
                                        buttons: new Tuple<string, bool, Action>[] { 
                                            new Tuple<string, bool, Action>(Hedge.AlertButtonResetIgnoredDisks, true, alertOptOutCallback),
                                            new Tuple<string, bool, Action>(Hedge.AlertCancel, false, null)
                                        });
        }

        /// <summary>
        /// Clears the HideDisks setting and reloads drives with reset, so previously hidden disks
        /// are listed again.
        /// </summary>
        private void ResetIgnoredDisks()
        {
            // Reset the ignored disks and the current engines platformscanner state
            HedgeSettings.SettingProvider.Instance.GetSetting("HideDisks").SetValue<string>(String.Empty);
            ((ISFIEngine)LANRINIAEngineProvider.Instance).LoadDrives(true);
        }

        private void EmptyProjectFolders_Click(object sender, RoutedEventArgs e)
        {
            ((ISFIEngine)LANRINIAEngineProvider.Instance).EmptyProjectFolders();
        }

        private void PaneDiskView_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Ctrl+G opens settings without choosing a tab.
        /// </summary>
        private void CommandBinding_CtrlG(object sender, ExecutedRoutedEventArgs e)
        {
            ShowSettingDialog();
        }

        /// <summary>
        /// Ctrl+T opens settings on the Transfers tab.
        /// </summary>
        private void CommandBinding_CtrlT(object sender, ExecutedRoutedEventArgs e)
        {
            ShowSettingDialog("Transfers");
        }

        /// <summary>
        /// Ctrl+O opens settings on the Organize tab.
        /// </summary>
        private void CommandBinding_CtrlO(object sender, ExecutedRoutedEventArgs e)
        {
            ShowSettingDialog("Organize");
        }

        /// <summary>
        /// Integer division by a zero variable throws DivideByZeroException from this UI event
        /// handler.
        /// </summary>
        private void ThrowException_Click(object sender, RoutedEventArgs e)
        {
            int a = 0;

            int b = 2 / a;
        }

        /// <summary>
        /// Builds a media queue on the thread pool for a fixed folder, using the default workflow's
        /// blacklist and filter rules; ConfigureAwait(false) lets the rest of the method continue
        /// off the UI thread.
        /// </summary>
        private async void MenuIndexClips_Click(object sender, RoutedEventArgs e)
        {
            MediaEngine.Interfaces.IReport report = null;
            IBusinessLogic.Entities.WorkFlow.WorkFlowCopy wfc = IBusinessLogic.Entities.WorkFlow.WorkFlowHelper.GetDefaultWorkFlowCopy();
            await Task.Run(() =>
            {
                report = MediaEngine.ClipIndexing.BuildMediaQueue(
                    new[] { @"G:\Videos\Aerials" },
                    wfc.BlackListFilter,
                    wfc.FilterRules,
                    new System.Threading.CancellationTokenSource().Token);
            }).ConfigureAwait(false);
        }

        #region LOGGING


        /// <summary>
        /// Asks the user for a zip file on the desktop, then collects the last seven day folders of
        /// transfer and warning logs, the persistent logs and the in-memory session log, and
        /// finally shows the zip in Explorer. Any error stops the collection and is only logged.
        /// </summary>
        private void MenuItemSaveSessionLogging_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create File to save log
                var fileName = string.Format("Hedge Logs - {0:yyyyMMdd}.zip", DateTime.Now);
                var target = WpfDialogs.SaveFileDialog(Hedge.SaveSessionloggingDialogTitle, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), System.Windows.Application.Current?.Dispatcher, fileName);

                // ZipArchiveMode.Create opens the file as new and fails if it already exists, so
                // an existing target is deleted first.
                if (System.IO.File.Exists(target))
                {
                    System.IO.File.Delete(target);
                }

                using (var archive = System.IO.Compression.ZipFile.Open(target, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // Last week of log folders from the transfer and warning log folders
                    int numberOfLogDays = 7;
                    // Transfer logs and warning logs each get their own top-level folder in the
                    // zip, named after their log directory.
                    AddLogsToArchive(ExecutionLog.TransferLogFolder,archive, numberOfLogDays);
                    AddLogsToArchive(ExecutionLog.WarningLogFolder, archive, numberOfLogDays);

                    // Persistent logs such as me.log
                    AddPersistentLogsToArchive(HedgeSettings.SettingProvider.Instance.HedgeApplicationDataFolder, archive);

                    // App logging of session ... at this time
                    AddSessionLogToArchive(archive);
                }

                // Show file in explorer...
                FileFolderHelper.ShowFileOrFolderInExplorer(target);
            }
            catch (Exception ex)
            {
                m_Logger.Error("Exception collecting logs for support: " + ex.Message);
            }
        }

        /// <summary>
        /// Get all log files from logfolders starting with log day folder latest in time down to numberOfLogDays
        /// </summary>
        /// <param name="archive">Target archive</param>
        /// <param name="numberOfLogDays">Days to include in zip file</param>
        private static void AddLogsToArchive(string logLocation, System.IO.Compression.ZipArchive archive, int numberOfLogDays = 7)
        {
            // Collects the newest day folders of a log directory, each with its files, under the
            // log directory's name in the zip.
            var logFilesDir = new DirectoryInfo(logLocation);
            // Folders are ordered by name descending, so the newest come first only when folder
            // names sort by date; e.g. ten day folders keep the seven with the highest names.
            var latestArchs = logFilesDir.GetDirectories().OrderByDescending(d => d.Name).Take(numberOfLogDays);
            // A name ending in a backslash creates an empty directory entry, so a folder shows in
            // the zip even with no files.
            archive.CreateEntry(logFilesDir.Name + "\\");
            foreach (var logFile in latestArchs)
            {
                archive.CreateEntry(System.IO.Path.Combine(logFilesDir.Name, logFile.Name) + "\\");
                foreach (var logf in logFile.GetFiles())
                {
                    try
                    {
                        // Each file is stored under logFolder\dayFolder\fileName; a file that
                        // fails is logged and skipped while the others are still added.
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, logf.FullName, System.IO.Path.Combine(System.IO.Path.Combine(logFilesDir.Name, logFile.Name),logf.Name));
                    }
                    catch (Exception ex)
                    {
                        m_Logger.Error("Exception archiving logfiles from "+ logFilesDir.Name+": " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Persistant log files are:
        /// me.log and all files that have a .log* extention in the application data folder
        /// </summary>
        /// <param name="archive"></param>
        private static void AddPersistentLogsToArchive(string logLocation, System.IO.Compression.ZipArchive archive)
        {
                // The *.log* pattern matches .log files and rotated names such as .log.1 in the
                // top folder only; a failure on one file is logged and the loop goes on.
                var info = new DirectoryInfo(logLocation);

                foreach (var file in info.EnumerateFiles("*.log*", SearchOption.TopDirectoryOnly))
                {
                try
                {
                    if (file.Name != "me.log")
                    {
                        // Just copy whatever persistant logfile that may exist
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, file.FullName, file.Name);
                    }
                    else
                    {
                        // me.log is locked by MeLog
                        var destFile = file.CopyTo(logLocation+"\\temp_melog_copy.log");
                        // The zip entry keeps the name me.log although it is read from the
                        // temporary copy.
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, destFile.FullName, file.Name);
                        // The temporary copy is deleted right after it has been added to the zip.
                        destFile.Delete();
                    }
                }
                catch (Exception ex)
                {
                    m_Logger.Error("Exception saving persistent logs: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Writes the events held by the appender named MemoryAppender to a file in the application
        /// data folder using that appender's layout, adds the file to the zip and deletes it.
        /// Nothing is added when no such appender exists or it is not a MemoryAppender.
        /// </summary>
        private static void AddSessionLogToArchive(System.IO.Compression.ZipArchive archive)
        {
            log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            log4net.Appender.IAppender appender = hierarchy.GetAppenders().Where(candidate => candidate.Name.Equals("MemoryAppender")).FirstOrDefault();
            if (appender is log4net.Appender.MemoryAppender memoryAppender)
            {
                try
                {
                    // One file name per day; FileMode.Create overwrites an earlier dump from the
                    // same day.
                    string fileName = string.Format("Hedge_SessionLog_{0:yyyyMMdd}.log", DateTime.Now);
                    var destFile = HedgeSettings.SettingProvider.Instance.HedgeApplicationDataFolder + "\\" + fileName;
                    //Dump the contents of the memory appender to a file
                    var events = memoryAppender.GetEvents();
                    // The writers are closed before CreateEntryFromFile reads the file, so all
                    // formatted events are in it.
                    using (var fs = new FileStream(destFile, FileMode.Create))
                    using (TextWriter w = new StreamWriter(fs))
                    {
                        foreach (log4net.Core.LoggingEvent evt in events)
                        {
                            memoryAppender.Layout.Format(w, evt);
                        }
                    }
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, destFile, fileName);

                    FileInfo f = new FileInfo(destFile);

                    // The dump only exists for the zip and is removed once its entry has been
                    // written.
                    f.Delete();

                }
                catch (Exception ex)
                {       
                    m_Logger.Error("Exception saving session logging: " + ex.Message);
                }
            }
        }
        #endregion LOGGING

    }
    #endregion UI events
}
