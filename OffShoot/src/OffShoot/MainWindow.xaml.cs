/*
 * Main window code-behind of a WPF desktop copy tool. It binds the window's disk, drop-zone,
 * transfer and clip-review lists to collections of the LANRINIAEngineProvider singleton, and
 * reacts to that engine's property, collection and alert events by switching between the disk view
 * and the transfer view or by showing dialogs. Keyboard shortcuts, menu items and ribbon buttons
 * feed a few shared paths: starting a transfer after validation, resetting or ejecting disks,
 * opening the single settings or about dialog, and checking licenses or updates. License
 * onboarding that arrives during a transfer is deferred through a flag and picked up on a later
 * engine state change. Window close requests are cancelled and routed through CloseApplication,
 * which may ask for confirmation and then shuts the application down explicitly.
 */
using BusinessLogic.Engine;
using CommandAutomation;
using EventLogging;
using ExecutionLogging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IBusinessLogic.Alert;
using IBusinessLogic.Engine;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.WorkFlow;
using log4net;
using log4net.Appender;
using Localization;
using MediaEngine;
using OffShootSettings;
using Onboarding;
using Resources;
using Resources.Types;
using Service;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowser.Indexing.Local;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels;
using FenleNex.Win.SharedDependencies.UIComponents.Components.Ribbon;
using FenleNex.Win.SharedDependencies.UIComponents.Components.Ribbon.ViewModels;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using FenleNex.Win.SharedDependencies.Utilities.Notification;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;
using FenleNex.Win.SharedDependencies.Utilities.SentryHelper;
using WPFLocalizeExtension.Engine;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Logger
        /// <summary>
        /// Logger named after the declaring type, which is found by reflection so the line names no
        /// type.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Private fields
        /// <summary>
        /// Starts at the enum's default value until the constructor calls ShowDiskView.
        /// </summary>
        private ViewType _currentView = new();
        private enum LANRINIAEngineImplementation
        {
            LIVE,
            HAPPYFLOW,
            COPYVERIFICATIONFAILURE,
            COPYOTHERFAILURE
        }

        private OffShoot.Dialogs.AboutDialog _aboutDialog;
        /// <summary>
        /// The non-modal deactivation alert that is currently shown, kept so that DeactivatedEvent
        /// can hide it later.
        /// </summary>
        private OffShoot.Dialogs.AlertDialog _deactivationAlert;
        /// <summary>
        /// Set while CheckForUpdates is between starting its dispatcher call and that await
        /// returning; a second call in that interval does nothing.
        /// </summary>
        private bool _processingUpdateCheck;
        private List<Command> _commands;
        /// <summary>
        /// Set when a license change arrives while a transfer is running.
        /// ICopyEngine_PropertyChanged then shows the license onboarding on the first EngineState
        /// change that is no longer TRANSFER, and clears the flag.
        /// </summary>
        private bool _showLicenseOnboardingOnIdle;
        /// <summary>
        /// Only one settings dialog exists at a time. ShowSettingDialog creates it when this field
        /// is null, and SettingsDialog_Closed disposes it and sets the field back to null.
        /// </summary>
        private OffShoot.Dialogs.SettingsDialog? _settingsDialog;
        /// <summary>
        /// The constructor collapses the debug menu, and nothing else in this class changes this
        /// value.
        /// </summary>
        private Visibility _debugMenuVisibility;
        /// <summary>
        /// Mirrors the count of the engine's ClipReviews for binding; ClipReviews_CollectionChanged
        /// keeps it up to date.
        /// </summary>
        private int _clipReviewCount = 0;
        private RibbonViewModel _ribbonViewModel;
        #endregion

        #region Dependency properties
        /// <summary>
        /// Attached bool properties owned by MainWindow that track whether Ctrl and Alt are held.
        /// They default to false and are set from key events and when the application is activated.
        /// </summary>
        public static readonly DependencyProperty ControlKeyPressedProperty =
            DependencyProperty.RegisterAttached(nameof(ControlKeyPressed), typeof(bool), typeof(MainWindow),
                new FrameworkPropertyMetadata(false, OnControlKeyPressedChanged));
        public static readonly DependencyProperty AltKeyPressedProperty =
            DependencyProperty.RegisterAttached(nameof(AltKeyPressed), typeof(bool), typeof(MainWindow),
                new FrameworkPropertyMetadata(false, OnAltKeyPressedChanged));
        #endregion

        /// <summary>
        /// Recomputes Ctrl from the current modifier state on every key press. When Alt is held,
        /// the event is marked handled so later handlers on the route skip it, and the engine is
        /// asked to recompute transfer possibility and the new-transfer count with its default
        /// argument. The Alt flag matters because Ctrl+Return passes it on to Transfer.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            ControlKeyPressed =
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                System.Windows.Input.ModifierKeys.Control;

            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) ==
                System.Windows.Input.ModifierKeys.Alt)
            {
                AltKeyPressed = true;
                e.Handled = true;
                LANRINIAEngineProvider.Instance.SetTransferPossibleAndNewTransfersCount();
            }
        }

        /// <summary>
        /// Both flags are read from the modifiers after the key is released. Letting go of Alt
        /// while Ctrl stays down therefore leaves Ctrl true and Alt false. The engine refresh runs
        /// with false on every key release, whichever key was let go.
        /// </summary>
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            ControlKeyPressed =
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                System.Windows.Input.ModifierKeys.Control;
            AltKeyPressed = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) ==
                            System.Windows.Input.ModifierKeys.Alt;
            LANRINIAEngineProvider.Instance.SetTransferPossibleAndNewTransfersCount(false);
        }

        /// <summary>
        /// Writes the new value back through the CLR wrapper. WPF does not call the changed
        /// callback when the stored value is unchanged, so this write-back does not recurse.
        /// </summary>
        private static void OnControlKeyPressedChanged(DependencyObject mainWindow,
            DependencyPropertyChangedEventArgs eventArgs)
        {
            ((MainWindow) mainWindow).ControlKeyPressed = (bool) eventArgs.NewValue;
        }

        public bool ControlKeyPressed
        {
            get { return (bool) GetValue(ControlKeyPressedProperty); }
            set { SetValue(ControlKeyPressedProperty, value); }
        }

        private static void OnAltKeyPressedChanged(DependencyObject mainWindow,
            DependencyPropertyChangedEventArgs eventArgs)
        {
            ((MainWindow) mainWindow).AltKeyPressed = (bool) eventArgs.NewValue;
        }

        public bool AltKeyPressed
        {
            get { return (bool) GetValue(AltKeyPressedProperty); }
            set { SetValue(AltKeyPressedProperty, value); }
        }
        #region Constructor

        /// <summary>
        /// Runs the parameterless constructor first, so all engine, ribbon and event wiring is done
        /// before the command list is stored.
        /// </summary>
        public MainWindow(List<Command> commands)
            : this()
        {
            _commands = commands;
        }

        private DateTime _mainWindowInitialzed = DateTime.Now;

        public MainWindow()
        {
            // A saved language name, if there is one, becomes the localization culture and the
            // default UI culture for new threads. With none saved, the library's default culture
            // stays. This runs before InitializeComponent so the window's controls are built with
            // that culture.
            var currentLanguage = SettingProvider.Instance.GetValue<string>("CurrentLanguage");

            if (!string.IsNullOrEmpty(currentLanguage))
            {
                var culture = new CultureInfo(currentLanguage);
                LocalizeDictionary.Instance.Culture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }

            _logger.Debug($"Culture was set to {LocalizeDictionary.Instance.Culture}");

            // Named controls such as TransportPane, the drop zones and the views are null until
            // this call, so every step below that touches them must stay after it.
            InitializeComponent();

            // The transport pane stays hidden until the engine raises TransferPossible, which
            // ICopyEngine_PropertyChanged handles.
            TransportPane.Visibility = Visibility.Hidden;

            _logger.Info("Application started");

            DropZoneSources.Description = Localized.DropZoneSource;
            DropZoneDestinations.Description = Localized.DropZoneDestination;
            ResetSessionVariables();
            // Subscribes to engine events, binds the lists and loads drives without resetting
            // them. It is called only here, so the handlers are attached once.
            AttachToLANRINIAEngine(false);

            // 600 seconds is 10 minutes, for parsing and for processing alike.
            HermesController.Instance.Initialize(SettingProvider.HermesPath, SettingProvider.HermesCacheFolder,
                TimeSpan.FromSeconds(600), TimeSpan.FromSeconds(600));

            //Set up alert delegate
            LANRINIAAlertProvider.Instance.AlertEvent += new AlertEventHandler(BusinessLogic_AlertEvent);

            // The disk view is the starting view. SetupRibbon then builds the ribbon from the
            // current license, trial and update settings.
            ShowDiskView();

            SetupRibbon();

            ((IViewPanel)this.PaneDiskView).SwitchPaneClicked += DiskView_SwitchPaneClicked;
            ((IViewPanel)TransferView).SwitchPaneClicked += TranserView_SwitchPaneClicked;
            // Re-reads Ctrl and Alt whenever the application regains focus, because a key released
            // while another window had focus gives this window no KeyUp.
            Application.Current.Activated += Current_Activated;

            // A license change and any setting change both rebuild the ribbon through SetupRibbon.
            LicenseController.Instance.LicenseChangedEvent += LicenseChangedEvent;
            SettingProvider.Instance.PropertyChanged += SettingProvider_PropertyChanged;

            DebugMenuVisibility = Visibility.Collapsed;
        }

        private void Current_Activated(object sender, EventArgs e)
        {
            ControlKeyPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            AltKeyPressed = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
        }

        private void ResetSessionVariables()
        {
        }
        #endregion

        #region LANRINIAEngineInterface event handling

        /// <summary>
        /// Handles engine alerts on whichever thread raised them, since nothing here dispatches.
        /// With null buttons it shows an OK alert, modal when showAsDialog is true. When buttons
        /// are given, showAsDialog is not used, and the buttons, timeout and default action are
        /// passed to the dialog.
        /// </summary>
        private void BusinessLogic_AlertEvent(object sender, string title, string description, bool showAsDialog,
            Tuple<string, bool, Action, bool>[] buttons, int timeout, Action defaultAction)
        {
            if (buttons == null)
            {
                if (showAsDialog)
                {
                    OffShoot.Dialogs.AlertDialog.ShowDialog(this, title, description);
                }
                else
                {
                    OffShoot.Dialogs.AlertDialog.Show(this, title, description, MessageBoxButton.OK);
                }
            }
            else
            {
                OffShoot.Dialogs.AlertDialog.Show(this, title, description, buttons, timeout, defaultAction);
            }
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Fields

        /// <summary>
        /// Selects the visible view through binding. Each set raises PropertyChanged, even when the
        /// value is unchanged.
        /// </summary>
        public ViewType CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                NotifyPropertyChanged();
            }
        }

        public Visibility DebugMenuVisibility
        {
            get { return _debugMenuVisibility; }
            set
            {
                _debugMenuVisibility = value;
                NotifyPropertyChanged();
            }
        }


        public int ClipReviewCount
        {
            get { return _clipReviewCount; }
            set
            {
                _clipReviewCount = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Reports the transport pane's minimum height, not its current rendered height.
        /// </summary>
        public double TransportPaneHeight
        {
            get { return TransportPane.MinHeight; }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Handlers are attached before LoadDrives runs, so changes that loading makes to Unused
        /// and ClipReviews already reach Unused_CollectionChanged and
        /// ClipReviews_CollectionChanged. Calling this again would attach every handler a second
        /// time.
        /// </summary>
        private void AttachToLANRINIAEngine(bool resetDrives)
        {
            LANRINIAEngineProvider.Instance.PropertyChanged += ICopyEngine_PropertyChanged;
            LANRINIAEngineProvider.Instance.Transfers.CollectionChanged += Transfers_CollectionChanged;
            LANRINIAEngineProvider.Instance.UserAlertEvent += LANRINIAEngineInterface_UserAlertEvent;

            // The controls are bound straight to the engine's collections.
            // PaneDiskViewOrTransferView_Drop later casts the disk view's ItemsSource back to the
            // engine's collection type, so this binding must stay as it is.
            TransferView.TransferItemsControl.ItemsSource = LANRINIAEngineProvider.Instance.Transfers;
            PaneDiskView.NodeItemsControl.ItemsSource = LANRINIAEngineProvider.Instance.Unused;
            LANRINIAEngineProvider.Instance.Unused.CollectionChanged += Unused_CollectionChanged;
            DropZoneSources.NodeItemsControl.ItemsSource = LANRINIAEngineProvider.Instance.Sources;
            DropZoneDestinations.NodeItemsControl.ItemsSource = LANRINIAEngineProvider.Instance.Destinations;
            ClipReviewPane.ClipReviewControl.ItemsSource= LANRINIAEngineProvider.Instance.ClipReviews;
            LANRINIAEngineProvider.Instance.ClipReviews.CollectionChanged += ClipReviews_CollectionChanged;
            LANRINIAEngineProvider.Instance.LoadDrives(resetDrives);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the dialog call on the UI thread and blocks the raising thread
        /// until the call returns. Null buttons give the dialog's default buttons. Both paths pass
        /// the opt-out tuple through unchanged.
        /// </summary>
        private void LANRINIAEngineInterface_UserAlertEvent(object sender, string alertTitle, string alertDescription,
            Tuple<string, bool, Action>[] buttons, Tuple<bool, Action> alertOptOut)
        {
            Dispatcher.Invoke(() =>
            {
                if (buttons == null)
                {
                    OffShoot.Dialogs.AlertDialog.Show(this, alertTitle, alertDescription, optOut: alertOptOut);
                }
                else
                {
                    OffShoot.Dialogs.AlertDialog.Show(this, alertTitle, alertDescription, buttons, alertOptOut, false);
                }
            });
        }

        private void btnShowDiskView_Click(object sender, RoutedEventArgs e)
        {
            ShowDiskView();
        }

        private void btnShowProgressView_Click(object sender, RoutedEventArgs e)
        {
            ShowTransferView();
        }

        /// <summary>
        /// Returns true only when both checks pass. A failed review check returns false without
        /// showing a dialog. Instead it moves focus to the first invalid review field, queued at
        /// Render priority so that higher-priority work already waiting on the dispatcher runs
        /// first.
        /// </summary>
        private bool TransferValidToStart()
        {
            if (!LANRINIAEngineProvider.Instance.ReviewValid())
            {
                Dispatcher.Invoke(() =>
                {
                    Review.ReviewHelper.FocusFirstInvalidReviewField(TransportPane.ReviewPane.ReviewFieldsControl);
                }, System.Windows.Threading.DispatcherPriority.Render);
                return false;
            }

            // A null issue means the transfer may start. Otherwise the issue's user message is
            // shown in a modal dialog and the method returns false.
            var transferIssue = LANRINIAEngineProvider.Instance.ValidateTransferPossible();
            if (transferIssue != null)
            {
                OffShoot.Dialogs.AlertDialog.ShowDialog(this, Localized.DialogFailedToStartTransferTitle,
                    transferIssue.GetUserMessage());
            }

            return transferIssue == null;
        }

        private void CommandBinding_Ctrl1(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+1");
            ShowDiskView();
        }

        private void CommandBinding_Ctrl2(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+2");
            ShowTransferView();
        }

        private void CommandBinding_CtrlL(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+L");

            // The log folder is created first so that the browser's only local root exists even
            // before any transfer has written a log.
            FileFolderHelper.CreateFolderIfNotExists(ExecutionLog.TransferLogFolder);

            // A single local container rooted at the transfer log folder. The view flags allow
            // selecting several folders and generating a report, and the callback passes the
            // dialog's result to ReportHelper with this window as owner.
            var storageContainers = new List<IStorageContainer>
            {
                new StorageContainer("Program Files", StorageContainerType.LOCALDISK,
                    new LocalIndexRoot(ExecutionLog.TransferLogFolder, true))
            };

            var settings = ViewOptions.OnlyLocal | ViewOptions.ShowFolders | ViewOptions.FileFolderSearch |
                           ViewOptions.DefaultFile | ViewOptions.ShowFiles | ViewOptions.ReportGeneration;

            StorageBrowserDialog.ShowDialog(storageContainers, ViewMode.MultiFolderSelection, "Transfer Logs", UIDefines.AppIcon, this,
                settings, eventArgs => { ReportHelper.GenerateReport(eventArgs, this); });
        }

        public void MenuItemGoToReports_Click(object sender, RoutedEventArgs e)
        {
            // Opens the Reports folder under the application data folder in Explorer, creating it
            // first so Explorer always has a folder to show.
            var reportLocationPath = Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Reports");
            FileFolderHelper.CreateFolderIfNotExists(reportLocationPath);
            ProcessHelper.StartProcess("Explorer.exe", reportLocationPath);
        }

        private void CommandBinding_CtrlShiftR(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+Shift+R");

            // Needs at least one source or destination; with none, the shortcut does nothing. The
            // setting AlertOptOutResetDisks is shared with the Ctrl+Shift+S and Ctrl+Shift+D
            // handlers, so opting out in any one of them skips the confirmation in all three.
            // ResetNodes with null resets both lists.
            if (BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Sources.Count +
                BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Destinations.Count > 0)
            {
                if (SettingProvider.Instance.GetValue<bool>("AlertOptOutResetDisks"))
                {
                    BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetNodes(null);
                    ShowDiskView();
                }
                else
                {
                    // Passed to the dialog as its opt-out action. When it runs, it stores the
                    // setting that lets later resets skip this question.
                    System.Action optOutAction = new System.Action(() =>
                    {
                        SettingProvider.Instance.SetValue("AlertOptOutResetDisks", true);
                    });

                    // ShowCustomDialog returns the id of the clicked button. Reset is id 0 and
                    // Cancel is id 1, so only 0 resets the nodes and returns to the disk view.
                    if (OffShoot.Dialogs.AlertDialog.ShowCustomDialog(this, Localized.ResetAllDisksConfirmationTitle,
                            Localized.ResetAllDisksConfirmationDescription1 + "\n" +
                            Localized.ResetAllDisksConfirmationDescription2,
                            new Tuple<string, bool, int>[]
                            {
                                new(Localized.AlertReset, true, 0),
                                new(Localized.AlertCancel, false, 1)
                            }, optOut: new Tuple<bool, Action>(false, optOutAction)) == 0)
                    {
                        BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetNodes(null);
                        ShowDiskView();
                    }
                }
            }
        }

        private void CommandBinding_CtrlShiftS(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+Shift+S");

            // Same flow as Ctrl+Shift+R, limited to sources. It needs at least one source and
            // resets only the Sources list. The description reuses the second line of the
            // all-disks text.
            if (BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Sources.Count > 0)
            {
                if (SettingProvider.Instance.GetValue<bool>("AlertOptOutResetDisks"))
                {
                    BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetNodes("Sources");
                    ShowDiskView();
                }
                else
                {
                    System.Action optOutAction = new System.Action(() =>
                    {
                        SettingProvider.Instance.SetValue("AlertOptOutResetDisks", true);
                    });


                    if (OffShoot.Dialogs.AlertDialog.ShowCustomDialog(this,
                            Localized.ResetAllSourcesConfirmationTitle,
                            Localized.ResetAllSourcesConfirmationDescription + "\n" +
                            Localized.ResetAllDisksConfirmationDescription2,
                            new Tuple<string, bool, int>[]
                            {
                                new(Localized.AlertReset, true, 0),
                                new(Localized.AlertCancel, false, 1)
                            }, optOut: new Tuple<bool, Action>(false, optOutAction)) == 0)
                    {
                        BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetNodes("Sources");
                        ShowDiskView();
                    }
                }
            }
        }

        private void CommandBinding_CtrlShiftD(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+Shift+D");

            // Destination counterpart of Ctrl+Shift+S, with its own title and first description
            // line.
            if (BusinessLogic.Engine.LANRINIAEngineProvider.Instance.Destinations.Count > 0)
            {
                if (SettingProvider.Instance.GetValue<bool>("AlertOptOutResetDisks"))
                {
                    BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetNodes("Destinations");
                    ShowDiskView();
                }
                else
                {
                    System.Action optOutAction = new System.Action(() =>
                    {
                        SettingProvider.Instance.SetValue("AlertOptOutResetDisks", true);
                    });

                    if (OffShoot.Dialogs.AlertDialog.ShowCustomDialog(this,
                            Localized.ResetAllDestinationsConfirmationTitle,
                            Localized.ResetAllDestinationsConfirmationDescription + "\n" +
                            Localized.ResetAllDisksConfirmationDescription2,
                            new Tuple<string, bool, int>[]
                            {
                                new(Localized.AlertReset, true, 0),
                                new(Localized.AlertCancel, false, 1)
                            }, optOut: new Tuple<bool, Action>(false, optOutAction)) == 0)
                    {

                        BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ResetNodes("Destinations");
                        ShowDiskView();
                    }
                }
            }
        }

        private void CommandBindingAltF4(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Alt+F4");
            // Alt+F4 goes through the same confirmation and shutdown path as the menu's quit item
            // and the window's close button.
            CloseApplication();
        }


        public void CommandBinding_CtrlReturn(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+Return");

            // Passes the current Alt state as Transfer's second argument, so Ctrl+Return behaves
            // like Ctrl+Alt+Return while Alt is held. An open settings dialog refreshes its
            // workflow whether or not the transfer started.
            if (TransferValidToStart())
            {
                LANRINIAEngineProvider.Instance.Transfer(null, this.AltKeyPressed);
            }

            _settingsDialog?.RefreshWorkflow();
        }

        private void CommandBinding_CtrlAltReturn(object sender, ExecutedRoutedEventArgs e)
        {
            _logger.Debug("User Pressed Ctrl+Alt+Return");

            // Same as Ctrl+Return, except that it always passes true as the second Transfer
            // argument.
            if (TransferValidToStart())
            {
                LANRINIAEngineProvider.Instance.Transfer(null, true);
            }

            _settingsDialog?.RefreshWorkflow();
        }

        private void DiskView_SwitchPaneClicked(object sender, EventArgs e)
        {
            ShowTransferView();
        }

        private async void ICopyEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e?.PropertyName)
            {
                // Queued automation commands are processed once the engine reports that drives
                // have loaded; a false value does nothing.
                case "DrivesLoaded":
                    if (LANRINIAEngineProvider.Instance.DrivesLoaded)
                    {
                        CommandAutomationProvider.Instance.ProcessCommands();
                    }

                    break;
                case "EngineState":
                    // Picks up onboarding deferred by LicenseOrTrialChangedEvent. EngineState is
                    // checked inside the dispatcher call on the UI thread. While the state is
                    // still TRANSFER, the flag stays set for the next change. The onboarding
                    // returns automation commands, which are queued and processed before the flag
                    // is cleared.
                    if (_showLicenseOnboardingOnIdle)
                    {
                        await Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            if (BusinessLogic.Engine.LANRINIAEngineProvider.Instance.EngineState !=
                                EngineState.TRANSFER)
                            {
                                var onboardingCommands = await OnboardingLogic.ShowOnboardingForLicense(
                                    LicenseController.Instance.LicenseInformation,
                                    LicenseController.Instance.AllowedVersion,
                                    this,
                                    ActivateLicense);
                                CommandAutomationProvider.Instance.AddCommands(onboardingCommands);
                                CommandAutomationProvider.Instance.ProcessCommands();
                                _showLicenseOnboardingOnIdle = false;
                            }
                        }));
                    }

                    break;
                case "TransferPossible":
                    // Shows the transport pane on any TransferPossible notification, whatever the
                    // new value is.
                    TransportPane.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void MenuItemAboutHege_Click(object sender, RoutedEventArgs e)
        {
            ShowAboutDialog();
        }

        private void MenuItemOpenHelpCenter_Click(object sender, RoutedEventArgs e)
        {
            // Opens the online help page in the default browser.
            BrowserHelper.OpenInDefaultBrowser("https://mediavendor.example/app/offshoot/docs");
        }

        private void MenuItemAskHelp_Click(object sender, RoutedEventArgs e)
        {
            // Starts the default mail client with a prefilled support request.
            ProcessHelper.StartProcess("mailto:offshoot@mediavendor.example?subject=Support%20request&body=Hi%20guys!%0D%0A%0D%0AI%20have%20a%20question...%0D%0A%0D%0A");
        }

        private void MenuItemCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            CheckForUpdates();
        }

        private void MenuItemCloseApplication_Click(object sender, RoutedEventArgs e)
        {
            CloseApplication();
        }

        private void MenuItemLanguage_Click(object sender, RoutedEventArgs e)
        {
            // The clicked item's DataContext carries the chosen culture. Items whose DataContext
            // is not a CultureInfo leave the culture unchanged.
            if (e.OriginalSource != null)
            {
#pragma warning disable IDE0019 // Use pattern matching
                var menuItem = e.OriginalSource as MenuItem;
#pragma warning restore IDE0019 // Use pattern matching
                if (menuItem.DataContext is CultureInfo cultureInfo)
                {
                    var culture = (CultureInfo) menuItem.DataContext;
                    _logger.DebugFormat("Culture changed to: {0}", culture.DisplayName);
                    LocalizeDictionary.Instance.Culture = culture;
                }
            }
        }

        private void MenuItemLicense_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingDialog("License");
        }

        private void SettingsDialog_Closed(object sender, EventArgs e)
        {
            // Detaches the handler before disposing. It then nulls the field so the next
            // ShowSettingDialog builds a new dialog.
            _settingsDialog.Closed -= SettingsDialog_Closed;
            _settingsDialog.Dispose();
            _settingsDialog = null;
        }

        private void MenuItemReportBug_Click(object sender, RoutedEventArgs e)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Process.Start()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            ProcessHelper.StartProcess("mailto:offshoot@mediavendor.example?subject=Bug%20report&body=Hi%20guys!%0D%0A%0D%0AI%20would%20like%20to%20report%20a%20bug...%0D%0A%0D%0A");
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Process.Start()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        }

        public void MenuItemSendFeedback_Click(object sender, RoutedEventArgs e)
        {
            MailFeedback();
        }

        private void MenuItemSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingDialog("");
        }

        private void RequestTrialLicense(string email)
        {
            // Used by command automation. It posts to the UI thread, opens or focuses the settings
            // dialog on the License tab, and then asks the dialog to request a trial for the given
            // address. ShowSettingDialog runs first, so _settingsDialog is set when it is used.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowSettingDialog("License");
                _settingsDialog.RequestTrialLicense(email);

            }));
        }

        public async Task<bool> ActivateLicense(string key)
        {
            // Dispatcher.Invoke runs InvokedActivateLicense on the UI thread and hands back its
            // Task, which is then awaited. Callers on any thread therefore get the activation
            // result.
            return await Dispatcher.Invoke(delegate { return InvokedActivateLicense(key); });
        }

        private async Task<bool> InvokedActivateLicense(string key)
        {
            var activationSucceeded = false;
            // Opens the License tab, lets the dialog activate the key, and closes the dialog
            // afterwards whatever the outcome. Any exception is swallowed and reported as false.
            // Closing raises Closed, so SettingsDialog_Closed disposes the dialog and clears the
            // field. The null-conditional covers a dialog that was already closed during
            // activation.
            ShowSettingDialog("License");
            try
            {
                activationSucceeded = await _settingsDialog.ActivateLicense(key);
            }
            catch
            {
            }

            _settingsDialog?.Close();
            return activationSucceeded;
        }


        private void InvokeShowSettingDialog(string selectedTab)
        {
            // Posts the settings request to the UI thread instead of running it at once. This lets
            // command automation and the transport pane call it from any thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowSettingDialog(selectedTab);
            }));
        }

        /// <summary>
        /// This is the general method for opening the settings dialog
        /// </summary>
        public void ShowSettingDialog(string selectedTab = "")
        {
            // An existing dialog is reused: its tab is switched and it is brought forward. A new
            // dialog gets its Closed handler, is centred, has its tab chosen before Show, and is
            // shown non-modal.
            if (_settingsDialog == null)
            {
                _settingsDialog = new OffShoot.Dialogs.SettingsDialog();

                _settingsDialog.Closed += SettingsDialog_Closed;
                _settingsDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                SelectSettingsDialogTab(selectedTab);
                _settingsDialog.Show();
            }
            else
            {
                SelectSettingsDialogTab(selectedTab);
                _settingsDialog.Activate();
            }
        }

        private void SelectSettingsDialogTab(string selectedTab)
        {
            // Matches tab names case-insensitively through ToUpper, so "Organize" becomes ORGANIZE
            // and selects OrganizeTab. Null, empty or whitespace names leave the selection as it
            // is, while any other unknown name selects the General tab. _settingsDialog must
            // already be set.
            if (!string.IsNullOrWhiteSpace(selectedTab))
            {
                switch (selectedTab.ToUpper())
                {
                    case "TRANSFERS":
                        _settingsDialog.TransfersTab.IsSelected = true;
                        break;
                    case "DISKS":
                        _settingsDialog.DisksTab.IsSelected = true;
                        break;
                    case "ORGANIZE":
                        _settingsDialog.OrganizeTab.IsSelected = true;
                        break;
                    case "CLOUD":
                        _settingsDialog.CloudTab.IsSelected = true;
                        break;
                    case "LICENSE":
                        _settingsDialog.LicenseTab.IsSelected = true;
                        break;
                    case "CONNECT":
                        _settingsDialog.ConnectTab.IsSelected = true;
                        break;
                    case "SCRIPTING":
                        _settingsDialog.ScriptingTab.IsSelected = true;
                        break;
                    case "INTEGRATIONS":
                        _settingsDialog.IntegrationsTab.IsSelected = true;
                        break;
                    default:
                        _settingsDialog.GeneralTab.IsSelected = true;
                        break;
                }
            }
        }

        private OffShoot.Dialogs.AboutDialog ShowAboutDialog()
        {
            // Keeps a single About dialog; a second call only activates the open one. The dialog
            // is returned in either case.
            if (_aboutDialog == null)
            {
                _aboutDialog = new OffShoot.Dialogs.AboutDialog();

                _aboutDialog.Closed += _aboutDialog_Closed;
                _aboutDialog.Show();
            }
            else
            {
                _aboutDialog.Activate();
            }

            return _aboutDialog;
        }

        private void _aboutDialog_Closed(object sender, EventArgs e)
        {
            // Clearing the field lets the next ShowAboutDialog create a fresh dialog.
            _aboutDialog = null;
        }

        /// <summary>
        /// Gets called when a change in a field that needs to be bound to the UI
        /// </summary>
        /// <remarks>The cunningly named CallerMemberName is a method getting the name from the calling property ->. NIICEEE!</remarks>
        /// <param name="propertyName"></param>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Reloads drives with a reset, without attaching the engine handlers again.
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.LoadDrives(true);
        }

        public void ShowDiskView()
        {
            CurrentView = ViewType.DISKVIEW;
        }

        public void ShowTransferView(bool showAddedTransfers = false)
        {
            // Scrolls only when coming from the disk view or when transfers were just added. Added
            // transfers scroll to FirstNewTransferIndex. Otherwise a FirstActiveTransferIndex
            // above 0 is scrolled to, and 0 leaves the position alone. Example: from the disk view
            // with first active index 3, the view scrolls to 232 pixels. Staying in the transfer
            // view with no additions never scrolls.
            if (CurrentView == ViewType.DISKVIEW | showAddedTransfers)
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
            // Every transfer item is taken as 116 pixels high, with indexes starting at 1. Index n
            // therefore scrolls to (n - 1) * 116: index 1 gives 0, and index 4 gives 348.
            const double transferHeight = 116d;
            TransferView.ScrollViewer.ScrollToVerticalOffset((index - 1) * transferHeight);
        }

        private void TranserView_SwitchPaneClicked(object sender, EventArgs e)
        {
            ShowDiskView();
        }

        private void Transfers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // An Add keeps the new transfers in view. Any other change that leaves transfers only
            // switches the view. An empty list returns to the disk view, for example after the
            // last transfer is removed.
            if (LANRINIAEngineProvider.Instance.Transfers.Count > 0)
            {
                ShowTransferView(e.Action == NotifyCollectionChangedAction.Add);
            }
            else
            {
                ShowDiskView();
            }
        }

        private void Unused_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Changes to the unused drives switch to the disk view only when the engine reports
            // new drives.
            if (LANRINIAEngineProvider.Instance.HasNewDrives)
            {
                ShowDiskView();
            }
        }

        private void InstallMediaEngine()
        {
            // not needed anymore for OffShoot Windows - however we still need a method definition for our MediaEngine
        }
        private void ClipReviews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Both branches store the current count, so the bound value follows additions,
            // removals and a reset to empty.
            if (LANRINIAEngineProvider.Instance.ClipReviews.Count > 0)
            {
                ClipReviewCount = LANRINIAEngineProvider.Instance.ClipReviews.Count;
            }
            else
            {
                ClipReviewCount = 0;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window open while CloseApplication asks for confirmation if
            // needed and finishes the engine shutdown.
            e.Cancel = true;

            CloseApplication();
        }

        new private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Turning Topmost on and then off brings the window to the front once without keeping
            // it above other windows.
            this.Topmost = true;
            this.Topmost = false;
            // Screens under 800 pixels high get a window 100 pixels shorter than the screen. It is
            // centred horizontally and placed above centre by dividing the spare height by 2.8
            // instead of 2. Example: a 768 pixel screen gives a height of 668; with a maximized
            // height of 728, Top is (728 - 668) / 2.8, about 21.
            if (SystemParameters.PrimaryScreenHeight < 800)
            {
                this.Height = SystemParameters.PrimaryScreenHeight - 100;
                this.Left = (SystemParameters.MaximizedPrimaryScreenWidth - this.Width) / 2;
                this.Top = (SystemParameters.MaximizedPrimaryScreenHeight - this.Height) / 2.8;
            }

            //Add UI Commands
            this.AddUIDelegates();

            //Setup License and Trial
            LicenseController.Instance.LicenseChangedEvent += LicenseOrTrialChangedEvent;
            // Starts the periodic license check. The handlers attached around it let license
            // changes start onboarding and let deactivation events show and hide the deactivation
            // alert.
            LicenseController.Instance.CheckLicensePeriodically();
            LicenseController.Instance.DeactivatedAlertEvent += DeactivatedAlertEvent;
            LicenseController.Instance.DeactivatedEvent += DeactivatedEvent;
            // Crash reports saved by earlier runs in the Crash Reports folder are sent, and
            // logging attachments are removed from the application data folder.
            SentryHelper.SendSavedCrashReports(Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Crash Reports"));
            SentryHelper.RemoveLoggingAttachments(SettingProvider.OffShootApplicationDataFolder);

            // When pro options are allowed and any workflow preset uses clip review, a background
            // media engine check is started. It is not awaited, and its result is discarded.
            if (SettingProvider.Instance.AllowProOption)
            {
                if (WorkFlowProvider.Instance.Presets.Any(workFlow => workFlow.ClipReview != null))
                {
                    _ = Task.Run(async () => { return MediaEngineProvider.Instance.IsMediaEngineRunning(); });
                }
            }

            // A tampered-clock error posts its alert to the dispatcher. Only when there is no such
            // error is a pending soft deactivation handled, by sending a report and then awaiting
            // the soft activation alert.
            if (LicenseController.Instance.LicenseInformation.Error == LicenseError.DATETIME_TAMPERED)
            {
                Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    OffShoot.Dialogs.AlertDialog.ShowDialog(this, Localized.LicenseErrorDateTimeTamperedTitle, Localized.LicenseErrorDateTimeTamperedDescription);
                }));
            }

            else if (SettingProvider.Instance.SoftActivationState == SoftActivationState.DEACTIVATED)
            {
                SecurityHelper.SendDeactivationAbuseReport(LicenseController.Instance.LicenseInformation
                    .FloatingLicenseSwitchedMachine);
                await ShowSoftActivationAlert();
            }
        }

        private void DeactivatedAlertEvent(object sender, DeactivationEventArgs e)
        {
            // Soft and hard deactivations choose their own texts; any other type leaves the title
            // and description empty. The alert is created non-modal on the dispatcher and kept in
            // _deactivationAlert so DeactivatedEvent can hide it.
            var deactivationType = e.Deactivation;
            string title = string.Empty;
            string description = string.Empty;

            if (deactivationType == DeactivationType.SOFT)
            {
                title = Localized.SoftDeactivationAlertTitle;
                description = Localized.SoftDeactivationAlertDescription;
            }
            else if (deactivationType == DeactivationType.HARD)
            {
                title = Localized.HardDeactivationAlertTitle;
                description = Localized.HardDeactivationAlertDescription;
            }

            Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(async () =>
            {
                _deactivationAlert = new OffShoot.Dialogs.AlertDialog(this, title, description, new Tuple<string, bool, int>[] { new(Localized.AlertOk, false, 0) });
                _deactivationAlert.Show();
            }));

        }

        private void DeactivatedEvent(object sender, DeactivationEventArgs e)
        {
            // Both handlers post at Normal priority, so an alert posted before this call is
            // created first and then hidden. When no alert is stored, nothing happens.
            Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (_deactivationAlert != null)
                {
                    _deactivationAlert.Hide();
                    _deactivationAlert = null;
                }
            }));
        }

        public async Task ShowSoftActivationAlert()
        {
            // Button ids: 0 moves the activation here by removing all activations and, if that
            // succeeds, activating again. 1 opens the license's activation page in the store and
            // ignores the pending soft activation. 2 only ignores it. Whatever is chosen, any
            // resulting license error is then shown for the same key.
            string productKey = LicenseController.Instance.LicenseInformation.ProductKey;

            var result = OffShoot.Dialogs.AlertDialog.ShowCustomDialog(this, Localized.SoftActivationAlertTitle,
                Localized.SoftActivationAlertDescription,
                new Tuple<string, bool, int>[]
                {
                    new(Localized.SoftActivationAlertButtonMoveHere, true, 0),
                    new(Localized.SoftActivationAlertButtonAddActivations, true, 1),
                    new(Localized.AlertCancel, false, 2)
                });
            switch (result)
            {
                case 0:
                    var success = await LicenseController.Instance.RemoveAllActivations(true);
                    if (success)
                    {
                        await LicenseController.Instance.ActivateLicense(null, true);
                    }

                    break;
                case 1:
                    BrowserHelper.OpenInDefaultBrowser(SettingProvider.STORE_HOME +
                                                       "/products/mediavendor/licenses/" + productKey +
                                                       "/activations");
                    LicenseController.Instance.IgnorePendingSoftActivation();
                    break;
                case 2:
                    LicenseController.Instance.IgnorePendingSoftActivation();
                    break;
            }

            ShowActivationErrorIfNeeded(productKey);
        }

        private void ShowActivationErrorIfNeeded(string key = null)
        {
            // Does nothing when the license has no error. Otherwise it maps the error to a title
            // and text and posts one of three dialogs to the UI thread. NO_LEASES_LEFT and
            // SERVER_ERROR show the server's own description. An error value missing from the
            // switch keeps empty strings.
            if (LicenseController.Instance.LicenseInformation.Error != LicenseError.NONE)
            {
                string title = string.Empty;
                string description = string.Empty;
                switch (LicenseController.Instance.LicenseInformation.Error)
                {
                    case LicenseError.TRIAL_NOT_ELIGIBLE:
                        title = Localized.LicenseTrialActivationError;
                        description = Localized.LicenseErrorNotEligible;
                        break;
                    case LicenseError.INVALID_KEY:
                        title = Localized.LicenseInvalidKey;
                        description = Localized.LicenseErrorInvalidKey;
                        break;
                    case LicenseError.KEY_NOT_FOUND:
                        title = Localized.LicenseInvalidKey;
                        description = Localized.LicenseErrorInvalidKey;
                        break;
                    case LicenseError.BLOCKED:
                        title = Localized.LicenseActivationError;
                        description = Localized.LicenseErrorBlocked;
                        break;
                    case LicenseError.ALREADY_ACTIVATED:
                        title = Localized.LicenseActivationError;
                        description = Localized.LicenseErrorAlreadyActivated;
                        break;
                    case LicenseError.NO_ACTIVATIONS_LEFT:
                        title = Localized.LicenseNoActivationLeftError;
                        description = Localized.LicenseErrorNoActivationsLeft;
                        break;
                    case LicenseError.ACTIVATE_PROJECT_LICENSE_FAILED:
                        title = Localized.LicenseActivationError;
                        description = Localized.LicenseErrorActivateProjectLicenseFailed;
                        break;
                    case LicenseError.GENERAL:
                        title = Localized.LicenseGeneralError;
                        description = Localized.LicenseErrorGeneral;
                        break;
                    case LicenseError.NO_LEASES_LEFT:
                    case LicenseError.SERVER_ERROR:
                        title = Localized.LicenseActivationError;
                        description = LicenseController.Instance.LicenseInformation.ErrorDescription;
                        break;
                    case LicenseError.OFFLINE:
                        title = Localized.LicenseOfflineError;
                        description = Localized.LicenseErrorOffline;
                        break;
                    case LicenseError.DATETIME_TAMPERED:
                        title = Localized.LicenseErrorDateTimeTamperedTitle;
                        description = Localized.LicenseErrorDateTimeTamperedDescription;
                        break;
                    case LicenseError.NONE:
                    default:
                        break;
                }

                // Offline errors add a More info button, id 1, that opens the activation help
                // page. OK returns 0 and does nothing.
                if (LicenseController.Instance.LicenseInformation.Error == LicenseError.OFFLINE)
                {
                    Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        var result = OffShoot.Dialogs.AlertDialog.ShowCustomDialog(this, title, description,
                            new Tuple<string, bool, int>[]
                            {
                                new(Localized.AlertMoreInfo, false, 1),
                                new(Localized.AlertOk, true, 0)
                            });
                        switch (result)
                        {
                            case 1:
                                BrowserHelper.OpenInDefaultBrowser(
                                    "https://mediavendor.example/app/offshoot/docs/activation");
                                break;
                        }
                    }));
                }
                else if (LicenseController.Instance.LicenseInformation.Error == LicenseError.NO_ACTIVATIONS_LEFT)
                {
                    Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        var result = OffShoot.Dialogs.AlertDialog.ShowCustomDialog(this, title, description,
                            new Tuple<string, bool, int>[]
                            {
                                new(Localized.AlertManageActivations, false, 2),
                                new(Localized.AlertAddActivations, false, 1),
                                new(Localized.AlertCancel, true, 0)
                            });

                        switch (result)
                        {
                            case 1:
                                BrowserHelper.OpenInDefaultBrowser(SettingProvider.STORE_HOME +
                                                                   "/products/mediavendor/licenses/" + key +
                                                                   "/activations");
                                break;
                            case 2:
                                var url = VanityRedirectHelper.Instance.ManageLicensesUrl(key);

                                BrowserHelper.OpenInDefaultBrowser(url);
                                break;
                            case 0:
                            default:
                                break;
                        }
                    }));
                }
                else
                {
                    // Every other error gets a plain modal dialog with the mapped texts.
                    Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        OffShoot.Dialogs.AlertDialog.ShowDialog(this, title, description);
                    }));
                }
            }
        }

        private async void LicenseOrTrialChangedEvent(object sender, EventArgs e)
        {
            var start = DateTime.Now;
            try
            {
                // Runs the onboarding on the UI thread unless a transfer is running. In that case
                // it only sets _showLicenseOnboardingOnIdle for ICopyEngine_PropertyChanged to act
                // on. A cancelled dispatcher operation is logged, and the method continues.
                await Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (LANRINIAEngineProvider.Instance.EngineState == EngineState.TRANSFER)
                    {
                        _showLicenseOnboardingOnIdle = true;
                    }
                    else
                    {
                        var onboardingCommands = await OnboardingLogic.ShowOnboardingForLicense(
                            LicenseController.Instance.LicenseInformation,
                            LicenseController.Instance.AllowedVersion,
                            this,
                            ActivateLicense);
                        CommandAutomationProvider.Instance.AddCommands(onboardingCommands);
                        CommandAutomationProvider.Instance.ProcessCommands();
                    }
                }));
            }
            catch (TaskCanceledException ex)
            {
                _logger.Error($"TaskCanceledException in LicenseOrTrialChangedEvent: {ex.Message}");
            }

            // Outside a licensed pro state, and outside trial or expired trial, the MHL option is
            // set to None and media reporting is turned off. Example: LICENSED without Pro resets
            // both, TRIAL leaves them alone, and an unlicensed state resets them.
            if (LicenseController.Instance.LicenseInformation.LicenseState != LicenseState.LICENSED ||
                !LicenseController.Instance.LicenseInformation.Pro)
            {
                if (!(FenleNex.Win.SharedDependencies.Utilities.Collection.CollectionHelper.In(
                          LicenseController.Instance.LicenseInformation.LicenseState, LicenseState.TRIAL,
                          LicenseState.TRIALEXPIRED)))
                {
                    SettingProvider.Instance.SetValue("MHL", MHLType.None);
                    SettingProvider.Instance.SetValue("ReportingMedia", false);
                }
            }
        }

        private void AddUIDelegates()
        {
            // Hands window methods to the command automation provider, the transport pane and the
            // engine. They use them to close the app, switch views, handle license and settings
            // requests, and call InstallMediaEngine. Settings requests go through
            // InvokeShowSettingDialog so they are posted to the UI thread.
            CommandAutomationProvider.Instance.CloseApplicationDelegate = CloseApplication;
            CommandAutomationProvider.Instance.ShowTransferViewDelegate = ShowTransferView;
            CommandAutomationProvider.Instance.RequestTrialLicenseDelegate = RequestTrialLicense;
            CommandAutomationProvider.Instance.ActivateLicenseDelegate = ActivateLicense;
            CommandAutomationProvider.Instance.ShowSettingsTabDelegate = InvokeShowSettingDialog;
            TransportPane.ShowSettingDialogDelegate = InvokeShowSettingDialog;
            LANRINIAEngineProvider.Instance.InstallMediaEngineDelegate = InstallMediaEngine;
        }
        #endregion

        #region Ribbon things

        /// <summary>
        /// Replaced whole by each SetupRibbon call. It raises PropertyChanged so the binding picks
        /// up the new instance.
        /// </summary>
        public RibbonViewModel RibbonViewModel
        {
            get { return _ribbonViewModel; }
            set
            {
                _ribbonViewModel = value;
                NotifyPropertyChanged();
            }
        }


        public void SetupRibbon()
        {
            // Builds a new view model from current settings each time: version, release type,
            // licensed state (only LICENSED counts), trial flag and days left, unlicensed text and
            // update count. This runs on every setting change and license change, and
            // ButtonClicked is attached to each new instance.
            RibbonViewModel = new RibbonViewModel();

            RibbonInfo ribbonInfo = new RibbonInfo()
            {
                RunningVersion = SettingProvider.Instance.ApplicationVersion,
                RibbonReleaseType = ConvertReleaseType(SettingProvider.AppReleaseType),
                Licensed = CollectionHelper.In(SettingProvider.Instance.LicenseState, LicenseState.LICENSED),
                Trial = SettingProvider.Instance.InTrial,
                NumberOfDaysLeftInTrial = SettingProvider.Instance.TrialDaysLeft,
                UnlicensedText = Localized.OneGBModeUnLicensed,
                NumberOfUpdates = SettingProvider.Instance.AvailableUpdatesCount,
            };

            _ribbonViewModel.Initialize(ribbonInfo);
            RibbonViewModel.ButtonClicked += RibbonViewModel_ButtonClicked;
        }

        private void RibbonViewModel_ButtonClicked(RibbonState ribbonState)
        {
            // Trial, unlicensed and out-of-date clicks all open the License tab. Beta opens the
            // feedback mail, a new release starts the update check, and any other state does
            // nothing.
            switch (ribbonState)
            {
                // The user clicked the left ribbon. This always takes the user to the license tab
                case RibbonState.UserInTrial:
                    this.ShowSettingDialog("License");
                    break;
                case RibbonState.BetaVersion:
                    MailFeedback();
                    break;

                case RibbonState.UserNotLicensed:
                    this.ShowSettingDialog("License");
                    break;
                case RibbonState.OutOfDate:
                    this.ShowSettingDialog("License");
                    break;
                case RibbonState.NewReleaseAvailable:
                    CheckForUpdates();
                    break;
            }
        }

        private RibbonReleaseType ConvertReleaseType(ReleaseTypeEnum releaseType)
        {
            RibbonReleaseType ribbonReleaseType;

            // Maps the application's release type to the ribbon's; any value other than Stable,
            // Beta or Alpha falls back to Alpha.
            switch (releaseType)
            {
                case ReleaseTypeEnum.Stable:
                    ribbonReleaseType = RibbonReleaseType.Stable;
                    break;
                case ReleaseTypeEnum.Beta:
                    ribbonReleaseType = RibbonReleaseType.Beta;
                    break;
                case ReleaseTypeEnum.Alpha:
                    ribbonReleaseType = RibbonReleaseType.Alpha;
                    break;
                default:
                    ribbonReleaseType = RibbonReleaseType.Alpha;
                    break;
            }
            return ribbonReleaseType;
        }

        /// <summary>
        /// Update the ribbon when license has changed. This is also called when the user has no active license
        /// When the user is in trial this is also called
        /// </summary>
        private void LicenseChangedEvent(object sender, EventArgs e)
        {
            SetupRibbon();
        }

        /// <summary>
        /// Update the ribbon when an update is found
        /// </summary>
        private void SettingProvider_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs for every setting that raises PropertyChanged, whatever its name.
            SetupRibbon();
        }
        #endregion

        private async void CheckForUpdates()
        {
            // The flag is set before the dispatcher call and cleared after that call is awaited,
            // so a second call in between is ignored.
            if (!this._processingUpdateCheck)
            {
                this._processingUpdateCheck = true;
                await Dispatcher.BeginInvoke(new Action(async () =>
                {
                    var onboardingCommands = await OnboardingLogic.ShowOnboardingForUpdates(
                        LicenseController.Instance.LicenseInformation,
                        LicenseController.Instance.AllowedVersion,
                        this,
                        ActivateLicense);
                    // An empty or whitespace result from the update onboarding means it produced
                    // no commands, and the update dialog is opened instead.
                    if (string.IsNullOrWhiteSpace(onboardingCommands))
                    {
                        await UpdateController.Instance.OpenUpdateDialog(false);
                    }
                }));
                this._processingUpdateCheck = false;
            }
        }

        /// <summary>
        /// Sends a toast notification every time we have to test the toast function.
        /// </summary>
        private void MenuSendToastNotification_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends a fixed test notification with the OS version, the app name and the
                // completion logo. A failure is logged and never reaches the user.
                NotificationHelper.SendNotification(SettingProvider.Instance.OSVersion, // sender 
                    SettingProvider.Instance.AppName, // application name
                    "Drive done", // item name
                    "All transfers from Data are completed",
                    new Uri(SettingProvider.CompleteLogoPath));
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occured while trying to send a notification: " + ex.Message);
            }
        }

        public void ToastActivated()
        {
            // May be called off the UI thread. Invoke marshals the restore and activation onto it
            // and waits until they finish. A minimized window is restored before it is activated.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                this.Activate();
                _logger.Debug("The user activated the toast.");
            }));
        }

        private void MenuVisibillityDiskState_Click(object sender, RoutedEventArgs e)
        {
            // Flips the disk state visibility setting each time the item is clicked.
            SettingProvider.Instance.DiskStateVisible = !SettingProvider.Instance.DiskStateVisible;
        }

        #region DropZoneMovement

        private void NodeEntity_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The sender's type picks which drop zone handles the event, sources or destinations.
            // Senders of any other type are ignored here and in the two handlers below.
            if (sender is SourceNodeEntity) { DropZoneSources.NodeEntity_MouseMove(sender, e);};
            if (sender is DestinationNodeEntity) { DropZoneDestinations.NodeEntity_MouseMove(sender, e); };
        }
        private void NodeEntity_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is SourceNodeEntity) { DropZoneSources.NodeEntity_MouseLeftButtonDown(sender, e); };
            if (sender is DestinationNodeEntity) { DropZoneDestinations.NodeEntity_MouseLeftButtonDown(sender, e); };
        }

        private void NodeEntity_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (sender is SourceNodeEntity) { DropZoneSources.NodeEntity_GiveFeedback(sender, e); };
            if (sender is DestinationNodeEntity) { DropZoneDestinations.NodeEntity_GiveFeedback(sender, e); };
        }
        #endregion

        #region Menu Items
        private void MenuItemEjectSources_Click(object sender, RoutedEventArgs e)
        {
            // Sources are ejected at once, while ejecting destinations or all disks asks first.
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.EjectDisks(true, false, false);
        }

        private void MenuItemEjectDestinations_Click(object sender, RoutedEventArgs e)
        {
            // The eject runs only as the confirm button's action; Cancel has no action.
            System.Action confirmationAction = new System.Action(() =>
            {
                BusinessLogic.Engine.LANRINIAEngineProvider.Instance.EjectDisks(false, true, false);
            });

            OffShoot.Dialogs.AlertDialog.Show(this, Localized.WarningOnEjectDestinationsTitle,
                Localized.WarningOnEjectDestinationsDescription, new Tuple<string, bool, System.Action>[]
                {
                    new(Localized.AlertButtonEjectDisks, true,
                        confirmationAction),
                    new(Localized.AlertCancel, false, null)
                });
        }

        private void MenuItemEjectAllDisks_Click(object sender, RoutedEventArgs e)
        {
            System.Action confirmationAction = new System.Action(() =>
            {
                BusinessLogic.Engine.LANRINIAEngineProvider.Instance.EjectDisks(true, true, true);
            });

            OffShoot.Dialogs.AlertDialog.Show(this, Localized.WarningOnEjectAllDisksTitle,
                Localized.WarningOnEjectAllDisksDescription, new Tuple<string, bool, System.Action>[]
                {
                    new(Localized.AlertButtonEjectDisks, true,
                        confirmationAction),
                    new(Localized.AlertCancel, false, null)
                });
        }

        private void MenuItemResetIgnoredDisks_Click(object sender, RoutedEventArgs e)
        {
            // Hidden disks are restored only after the confirm button is clicked.
            System.Action confirmationAction = new System.Action(() =>
            {
                ResetIgnoredDisks();
            });

            OffShoot.Dialogs.AlertDialog.Show(this, Localized.WarningOnResetIgnoredDisksTitle,
                Localized.WarningOnResetIgnoredDisksDescription, new Tuple<string, bool, System.Action>[]
                {
                    new(Localized.AlertButtonResetIgnoredDisks, true,
                        confirmationAction),
                    new(Localized.AlertCancel, false, null)
                });
        }

        private void ResetIgnoredDisks()
        {
            // Clearing the HideDisks setting and then reloading drives with a reset brings
            // previously hidden disks back into the list.
            SettingProvider.Instance.SetValue<string>("HideDisks", String.Empty);
            LANRINIAEngineProvider.Instance.LoadDrives(true);
        }

        private void EmptyProjectFolders_Click(object sender, RoutedEventArgs e)
        {
            // Empties the project folders through the engine, with no confirmation.
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.EmptyProjectFolders();
        }
        #endregion

        #region Keyboard shortcuts

        private void PaneDiskView_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void CommandBinding_CtrlG(object sender, ExecutedRoutedEventArgs e)
        {
            // Bind to CTRL+G - "General project settings"
            ShowSettingDialog("");
        }

        private void CommandBinding_CtrlT(object sender, ExecutedRoutedEventArgs e)
        {
            // Bind to CTRL+T - "Transfer settings"
            ShowSettingDialog("Transfers");
        }

        private void CommandBinding_CtrlO(object sender, ExecutedRoutedEventArgs e)
        {
            // Bind to CTRL+O - "layOut settings"
            ShowSettingDialog("Organize");
        }
        #endregion

        private void ThrowException_Click(object sender, RoutedEventArgs e)
        {
            // Integer division by zero throws DivideByZeroException on the UI thread each time
            // this is clicked.
            int divisor = 0;
            var result = 2 / divisor;
        }

        private async void MenuIndexClips_Click(object sender, RoutedEventArgs e)
        {
            // Builds a media queue for one fixed folder with the default workflow's blacklist and
            // filter rules. It runs on a thread-pool thread with a token that is never cancelled,
            // and the report is kept only in a local.
            MediaEngine.Interfaces.IReport report = null;
            var wfc = WorkFlowHelper.GetDefaultWorkFlowCopy();
            await Task.Run(() =>
            {
                report = MediaEngine.ClipIndexing.BuildMediaQueue(new string[] { "G:\\Videos\\Aerials" },
                    wfc.BlackListFilter, wfc.FilterRules, new CancellationTokenSource().Token, -1);
            });
        }

        private void MenuItemSaveSessionLogging_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Builds a support zip. Any old file at the chosen path is deleted first, because
                // ZipFile.Open in Create mode fails when the file already exists. Logs from three
                // folders, the log files of two data folders and the in-memory session log are
                // added, and then the zip is shown in the file browser. Any failure is logged, and
                // the user sees nothing.
                var archiveFile = OffShoot.Dialogs.WpfDialogs.SaveFileDialog(Localized.SaveSessionloggingDialogTitle,
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Application.Current?.Dispatcher, $"OffShoot Logs - {DateTime.Now:yyyyMMdd}.zip");
                if (File.Exists(archiveFile))
                {
                    File.Delete(archiveFile);
                }

                using (var archive = ZipFile.Open(archiveFile, ZipArchiveMode.Create))
                {
                    var numberOfLogDays = 7; // Save latest 7 log days
                    // Add same logfiles as BugSplat upon crash
                    AddLogsToArchive(ExecutionLog.TransferLogFolder, archive, numberOfLogDays);
                    AddLogsToArchive(ExecutionLog.WarningLogFolder, archive, numberOfLogDays);
                    AddLogsToArchive(MhlVerificationExecutionLog.MhlVerificationLogFolder, archive, numberOfLogDays);
                    AddPersistentLogsToArchive(SettingProvider.OffShootApplicationDataFolder, archive);
                    AddPersistentLogsToArchive(SettingProvider.ServiceDataPath, archive);

                    // Add sessionlog file, same as BugSplat upon crash
                    AddSessionLogToArchive(archive);
                }

                FileFolderHelper.ShowItemsInNativeFileBrowser(new string[] { archiveFile });
            }
            catch (Exception ex)
            {
                _logger.Error("Exception collecting logs for support: " + ex.Message);
            }
        }

        private static void AddLogsToArchive(string logLocation, ZipArchive archive, int numberOfLogDays = 7)
        {
            // Adds the log folder as a directory entry, then the numberOfLogDays subfolders whose
            // names sort last, each with its direct files. Names sort as text, so these are the
            // latest only if folder names sort in time order. Example: five subfolders with 7 days
            // adds all five. A missing folder adds nothing, and a file that fails is logged and
            // skipped.
            var logDirectory = new DirectoryInfo(logLocation);
            if (logDirectory.Exists)
            {
                var latestTransferFolders = logDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(d => d.Name).Take(numberOfLogDays);
                // Names ending in a separator create explicit directory entries, so an empty log
                // folder still appears in the zip.
                archive.CreateEntry(logDirectory.Name + Path.DirectorySeparatorChar);
                foreach (var subDirectory in latestTransferFolders)
                {
                    archive.CreateEntry(Path.Combine(logDirectory.Name, subDirectory.Name) + Path.DirectorySeparatorChar);
                    foreach (var file in subDirectory.GetFiles())
                    {
                        try
                        {
                            archive.CreateEntryFromFile(file.FullName,
                                Path.Combine(Path.Combine(logDirectory.Name, subDirectory.Name), file.Name));
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Exception archiving logfiles from {logDirectory.Name}: " + ex.Message);
                        }
                    }
                }
            }
        }

        private static void AddPersistentLogsToArchive(string logLocation, ZipArchive archive)
        {
            // Adds every top-level file matching *.log*, which includes rolled names such as one
            // ending in .log.1, under its bare name at the zip root. One named file is archived
            // from a temporary copy in the same folder, which is deleted afterwards; the entry
            // keeps the original name. A leftover copy makes CopyTo fail, and that file is logged
            // and skipped. A missing folder throws to the caller.
            var persistentLogDirectory = new DirectoryInfo(logLocation);
            foreach (var file in persistentLogDirectory.EnumerateFiles("*.log*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (file.Name != "refreshprodll.log")
                    {
                        archive.CreateEntryFromFile(file.FullName, file.Name);
                    }
                    else
                    {
                        var tempFile = file.CopyTo(Path.Combine(logLocation, "temp_refreshprodll_copy.log"));
                        archive.CreateEntryFromFile(tempFile.FullName, file.Name);
                        tempFile.Delete();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception saving persistent logs: " + ex.Message);
                }
            }
        }

        private static void AddSessionLogToArchive(ZipArchive archive)
        {
            // Looks for the log4net appender named MemoryAppender in the default hierarchy;
            // without one, no session log is added. Its events are formatted with the appender's
            // own layout into a dated file in the application data folder. That file is archived
            // under the same name and then deleted. The using blocks close the stream before
            // CreateEntryFromFile reads it.
            var memoryAppender = ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository())
                .GetAppenders()
                .Where(appender => appender.Name.Equals("MemoryAppender"))
                .FirstOrDefault() as MemoryAppender;

            if (memoryAppender is not null)
            {
                try
                {
                    string sessionLogName = $@"OffShoot_SessionLog_{DateTime.Now:yyyyMMdd}.log";
                    string sessionLogPath =
                        Path.Combine(SettingProvider.OffShootApplicationDataFolder, sessionLogName);
                    var events = memoryAppender.GetEvents();
                    // If sessionLogFile already exists, it will be overwritten
                    using (FileStream stream = new FileStream(sessionLogPath, FileMode.Create))
                    using (TextWriter textWriter = new StreamWriter(stream))
                    {
                        foreach (var loggingEvent in events)
                        {
                            memoryAppender.Layout.Format(textWriter, loggingEvent);
                        }
                    }

                    archive.CreateEntryFromFile(sessionLogPath, sessionLogName);
                    var tempFile = new FileInfo(sessionLogPath);
                    tempFile.Delete();
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception saving session logging: " + ex.Message);
                }
            }
        }

        private void MailFeedback()
        {
            // Builds the feedback mail subject from the four version parts, adding β after the
            // build number for beta releases. Example: version 2.5.1 with revision 40 on beta
            // gives 2.5.1β (40) in the subject.
            var versionMajor = SettingProvider.Instance.ApplicationVersion.Major;
            var versionMinor = SettingProvider.Instance.ApplicationVersion.Minor;
            var versionBuild = SettingProvider.Instance.ApplicationVersion.Build;
            var versionRevision = SettingProvider.Instance.ApplicationVersion.Revision;
            var betaEmoji = "";
            if (SettingProvider.AppReleaseType == ReleaseTypeEnum.Beta)
            {
                betaEmoji = "β";
            }

            ProcessHelper.StartProcess(
                $"mailto:offshoot@mediavendor.example?subject=OffShoot%20for%20Windows%20{versionMajor}.{versionMinor}.{versionBuild}{betaEmoji}%20({versionRevision})%20feedback&body=Hi%20OffShoot%20team!");
        }

        private void PaneDiskViewOrTransferView_Drop(object sender, DragEventArgs e)
        {
            // Handles each drop once: an already handled drop is skipped, and finally marks it
            // handled even after a failure. The data may carry a dragged node entity, a list of
            // dropped file paths, or only one of them; a missing format is passed to the engine as
            // null. Exceptions are logged at debug level and rethrown.
            if (!e.Handled)
            {
                try
                {
                    Node nodeEntity = (e.Data.GetData("NodeEntity") as NodeEntity)?.DataContext as Node;
                    var filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // This cast relies on ItemsSource being the engine's Unused collection, as set
                    // in AttachToLANRINIAEngine.
                    BusinessLogic.Engine.LANRINIAEngineProvider.Instance.HandleDroppedNode((AsyncObservableCollection<Node>)this
                        .PaneDiskView.NodeItemsControl.ItemsSource, nodeEntity, filenames, false);
                }
                catch (Exception exception)
                {
                    _logger.DebugFormat("On Drop exception: {0}", exception.Message);
                    throw;
                }
                finally
                {
                    e.Handled = true;
                }
            }
        }
        private void ClearSuccessfulTransfers_Click(object sender, RoutedEventArgs e)
        {
            BusinessLogic.Engine.LANRINIAEngineProvider.Instance.ClearSuccessfulTransfers();
        }

        #region Quit application
        public void CloseApplication(bool restart = false, bool showOnboardingOnQuit = true)
        {
            // During a transfer, verification or MHL verification, the user must answer Yes to
            // quit; No keeps the application running. In any other state it quits at once. The
            // quit task is started and not awaited, so this method returns before shutdown.
            if (LANRINIAEngineProvider.Instance.EngineState.In(EngineState.TRANSFER, EngineState.VERIFICATION, EngineState.MHL_VERIFICATION))
            {
                MessageBoxResult isClosing = OffShoot.Dialogs.AlertDialog.ShowDialog(this, Localized.WarningOnQuitTitle, Localized.WarningOnQuitDescription, MessageBoxButton.YesNo);
                if (isClosing == MessageBoxResult.Yes)
                {
                    _ = CancelAllJobsAndQuit(restart, showOnboardingOnQuit);
                }
            }
            else
            {
                _ = CancelAllJobsAndQuit(restart, showOnboardingOnQuit);
            }
        }

        public async Task CancelAllJobsAndQuit(bool restart, bool showOnboardingOnQuit)
        {
            // The engine cancels its jobs and waits for them to end; the settings are already in
            // the registry, so there is nothing else to save.
            await Task.Run(() => LANRINIAEngineProvider.Instance.Exit());

            // The trial's quit page is shown before the application ends.
            if (showOnboardingOnQuit)
            {
                await OnboardingLogic.ShowOnboardingOnQuit(this);
            }

            // On restart the same executable is started again with "waitforshutdown", so it waits
            // until this instance has released the single-instance mutex.
            if (restart)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath, "waitforshutdown"));
                }
                catch (Exception e)
                {
                    _logger.Error("Exception while restarting OffShoot: " + e.Message);
                }
            }

            // ShutdownMode is OnExplicitShutdown and Window_Closing cancels every close, so the
            // application ends here.
            Application.Current.Shutdown();
        }
        #endregion Quit application
    }
}
