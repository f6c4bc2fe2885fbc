/*
 * A settings window whose code-behind is also its own binding source: the constructor sets
 * DataContext to itself, so the XAML binds to the properties declared here. Most properties do not
 * hold values themselves. They read and write named entries, with optional sub-keys, through the
 * SettingProvider singleton and raise PropertyChanged when the stored value changes. The
 * folder-format box is edited by typing or by dragging variable tokens onto it. Those handlers
 * share the adorner and caret fields and route every edit through the FolderFormat setter, which
 * cleans the text. The license section drives LicenseController, shows progress through
 * LimeProcessState, and then refreshes the displayed email and type and reports any error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using OffShoot.Adorners;
using System.Threading.Tasks;
using IBusinessLogic.Entities.WorkFlow;
using FenleNex.Win.SharedDependencies.Utilities.UserInterface;
using FenleNex.Win.SharedDependencies.Utilities.Validation;
using OffShoot.Interface;
using FenleNex.Win.SharedDependencies.Utilities.Numbers;
using Application = System.Windows.Application;
using FenleNex.Win.SharedDependencies.Utilities.Enums;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using Onboarding;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using Localization;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using OffShootSettings;
using Resources.Types;

namespace OffShoot.Dialogs
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class Solo_SettingsDialog : INotifyPropertyChanged, ISettingsDialog, IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Drag image for the variable currently being dragged. OrganizeVariable_MouseMove creates
        /// it and removes it once the drag ends, and OrganizeVariable_GiveFeedback moves it while
        /// the drag is in progress.
        /// </summary>
        private UserControlAdorner _adorner = null;
        /// <summary>
        /// Scratch caret state shared by Setting_FolderFormat_KeyDown and
        /// Setting_FolderFormat_Drop. They save the caret here before the text is replaced and
        /// restore it afterwards.
        /// </summary>
        private int _folderFormatCursorPosition = 0;
        private bool _folderFormatCursorAtEnd = false;

        public Solo_SettingsDialog()
        {
            // InitializeComponent must run first, because the named elements used below
            // (HashTypes, SettingTabs) only exist after it.
            this.InitializeComponent();
            this.DataContext = this;
            // The combo box lists every HashTypeEnum value. The stored value is selected later, in
            // SettingsDialog_Loaded.
            HashTypes.ItemsSource = Enum.GetValues(typeof(HashTypeEnum));

            // Fills Email and LicenseType so the license tab shows the current state as soon as
            // the window opens.
            SetLicenseInformation();

            this.Loaded += this.SettingsDialog_Loaded;
            SettingTabs.SelectionChanged += SettingTabs_SelectionChanged;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName makes a call with no argument from inside a property setter report that
        /// property's own name.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ResetAlertOptOuts_Click(object sender, RoutedEventArgs e)
        {
            // Runs only if the user picks the reset button below; it removes the whole AlertOptOut
            // setting.
            Action action = () =>
            {
                SettingProvider.Instance.GetSetting("AlertOptOut").DeleteValue();
            };
            
            // Each tuple holds a button label, a flag and the action to run. Cancel carries no
            // action, so choosing it leaves the opt-outs untouched.
            AlertDialog.Show(this, Hedge.WarningOnResetSuppressedAlertsTitle,  Hedge.WarningOnResetSuppressedAlertsDescription, new Tuple<string, bool, Action>[] {
                new Tuple<string, bool, Action>(Hedge.AlertCancel, false, null),
                new Tuple<string, bool, Action>(Hedge.AlertReset, true, action)
            });
        }

        /// <summary>
        /// Notifications enabled
        /// </summary>
        public bool Notification
        {
            get { return SettingProvider.Instance.GetSetting("NotificationEnabled").GetValue<bool>(); }
            set
            {
                // Same pattern as the other stored settings: compare with the persisted value, and
                // write and notify only on a real change. This avoids redundant writes and change
                // events when a binding pushes back the same value.
                if (value != SettingProvider.Instance.GetSetting("NotificationEnabled").GetValue<bool>())
                {
                    SettingProvider.Instance.GetSetting("NotificationEnabled").SetValue(value);
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Folder structure to be created after drag n drop 
        /// </summary>
        public string? FolderFormat
        {
            get { return SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string?>("Pattern"); }
            set
            {
                // Forbidden folder characters are stripped and the pattern is normalized before
                // comparing. Two inputs that clean to the same pattern therefore count as no
                // change.
                value = WorkFlowHelper.CleanupPattern(value.RemoveForbiddenFolderCharacters(true));

                if (value != SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string?>("Pattern"))
                {
                    SettingProvider.Instance.GetSetting("FolderFormat").SetValue(value, "Pattern");

                    // Re-reads the value just stored. If the whole pattern is only the source-name
                    // variable, the recursive assignment stores an empty pattern instead. That
                    // inner call runs the cleanup again and raises its own notification before the
                    // one below.
                    if (FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        FolderFormat = string.Empty;
                    }

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Origin counter
        /// </summary>
        public string? Incrementer
        {
            get
            {
                return SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string?>("Incrementer");
            }
            set
            {
                // Empty input resets the counter to 1, keeping the current width with a minimum of
                // 3. For example, if the stored value is "0042", "D4" gives "0001"; if nothing is
                // stored, "D3" gives "001".
                if (string.IsNullOrEmpty(value))
                {
                    value = (1).ToString("D" + Math.Max(3, Incrementer?.Length ?? 3));
                }
                else
                {
                    if (value.IsNumeric())
                    {
                        // A numeric zero is also turned into 1 at the current width. For example,
                        // "0" while "12345" is stored becomes "00001".
                        if (Convert.ToInt64(value) == 0)
                        {
                            value = (1).ToString("D" + Math.Max(3, Incrementer.Length));
                        }
                        else
                        {
                            // Any other number is only left-padded to at least three digits: "7"
                            // becomes "007", and "1234" stays "1234".
                            value = value.PadLeft(3, '0');
                        }
                    }
                    else
                    {
                        // Non-numeric input is ignored by keeping the stored value, so the
                        // comparison below finds no change and nothing is written.
                        value = Incrementer;
                    }
                }

                if (value != SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string?>("Incrementer"))
                {
                    SettingProvider.Instance.GetSetting("FolderFormat").SetValue(value, "Incrementer");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Label pattern
        /// </summary>
        public string? LabelPattern
        {
            get { return SettingProvider.Instance.GetSetting("Label").GetValue<string?>("Pattern"); }
            set
            {
                // Unlike FolderFormat, the label pattern is only normalized; forbidden folder
                // characters are not stripped.
                value = WorkFlowHelper.CleanupPattern(value);

                if (value != SettingProvider.Instance.GetSetting("Label").GetValue<string?>("Pattern"))
                {
                    SettingProvider.Instance.GetSetting("Label").SetValue(value, "Pattern");

                    NotifyPropertyChanged();
                }
            }
        }

        private void Setting_FolderFormat_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the text through the FolderFormat setter and then moves focus away so
            // the box stops editing.
            if ((e.Key == Key.Return) || (e.Key == Key.Enter))
            {
                //normalize and cleanup the path for validity
                FolderFormat = WorkFlowHelper.CleanupPattern(Setting_FolderFormat.Text.RemoveForbiddenFolderCharacters(true));
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                //reset due to focus change
                Setting_FolderFormat.Text = FolderFormat;
                ClearKeyboardFocus();
            }
            else
            {
                //remove forbidden characters but keep track of the cursor position, arrows will also be forbidden this way :-)
                _folderFormatCursorPosition = Setting_FolderFormat.SelectionStart;
                // Remembers whether the caret was at the end, because the text may get shorter
                // once characters are stripped. An end caret stays at the new end; any other caret
                // is put back at its old index.
                _folderFormatCursorAtEnd = (_folderFormatCursorPosition == Setting_FolderFormat.Text.Length);
                Setting_FolderFormat.Text = Setting_FolderFormat.Text.RemoveForbiddenFolderCharacters();
                if (_folderFormatCursorAtEnd)
                {
                    Setting_FolderFormat.SelectionStart = Setting_FolderFormat.Text.Length;
                }
                else
                {
                    Setting_FolderFormat.SelectionStart = _folderFormatCursorPosition;
                }
            }
        }

        private void OrganizeVariable_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag only starts while the left button is held during a mouse move over a variable
            // token.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var senderElement = sender as TextBlock;

                //drop data
                DataObject data = new DataObject();
                // The token text travels under the custom "OrganizeVariable" format.
                // Setting_FolderFormat_PreviewDragOver and Setting_FolderFormat_Drop look for this
                // same key.
                data.SetData("OrganizeVariable", senderElement.Text);

                UIElement? elementToAdorn = sender as UIElement;

                // The adorner is attached to OrganizeTab's adorner layer, so the drag image can be
                // drawn anywhere over that tab and not only over the token.
                _adorner = new UserControlAdorner(senderElement, 1, 0.55);

                //add adorner
                AdornerLayer.GetAdornerLayer(OrganizeTab).Add(_adorner);

                //start the drag n drop operation
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        DragDrop.DoDragDrop(elementToAdorn, data, DragDropEffects.Move);
                    }
                    catch (COMException)
                    {
                        // A COM failure during the drag is reported to the user instead of being
                        // thrown further.
                        AlertDialog.ShowDialog(this, Hedge.DragAlertTitle, Hedge.DragAlertDescription);
                    }

                    //remove adorner after drop
                    AdornerLayer.GetAdornerLayer(OrganizeTab).Remove(_adorner);
                }), DispatcherPriority.Normal);
            }
        }

        private void OrganizeVariable_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Only acts while a drag started by OrganizeVariable_MouseMove is in progress.
            if (_adorner != null)
            {
                var senderElement = sender as TextBlock;

                var source = PresentationSource.FromVisual(senderElement);
                if (source != null)
                {
                    // Converts the screen mouse position into coordinates relative to the dragged
                    // token, so the adorner follows the pointer. The PresentationSource check
                    // skips this while the token is not connected to a visual source.
                    Point relativePoint = senderElement.PointFromScreen(MousePosition.GetMousePosition());
                    _adorner.SetPosition(relativePoint);
                }

                // Forces the arrow cursor and marks the event handled, which replaces the default
                // drag cursors.
                Mouse.SetCursor(Cursors.Arrow);
                e.Handled = true;
            }
        }

        private void Setting_FolderFormat_Drop(object sender, DragEventArgs e)
        {
            if (!e.Handled)
            {
                try
                {
                    // Drop splices the token into the text at the caret. For example, text "ab"
                    // with the caret at 1 and token "X" gives "aXb". The result then passes
                    // through the FolderFormat setter for cleanup.
                    string? droppedElement = e.Data.GetData("OrganizeVariable") as string;
                    TextBox senderElement = sender as TextBox;

                    //insert corresponding variable
                    _folderFormatCursorPosition = senderElement.SelectionStart;
                    _folderFormatCursorAtEnd = (_folderFormatCursorPosition == senderElement.Text.Length);
                    FolderFormat = senderElement.Text.Substring(0, senderElement.SelectionStart) + droppedElement + senderElement.Text.Substring(senderElement.SelectionStart, senderElement.Text.Length - senderElement.SelectionStart);
                    if (_folderFormatCursorAtEnd)
                    {
                        senderElement.SelectionStart = senderElement.Text.Length;
                    }
                    else
                    {
                        // The caret goes back to its index from before the insert, not after the
                        // inserted token, unless it was at the end.
                        senderElement.SelectionStart = _folderFormatCursorPosition;
                    }
                }
                catch (Exception exception)
                {
                    // A drop failure is only logged; the box keeps whatever text it had.
                    _logger.ErrorFormat("On Drop exception: {0}", exception.Message);
                }
                finally
                {
                    // Marked handled in every case so the TextBox's own drop handling does not
                    // also insert the data.
                    e.Handled = true;
                }
            }
        }

        private void Setting_FolderFormat_PreviewDragOver(object sender, DragEventArgs e)
        {
            var format = true;

            if (!e.Handled)
            {
                //test if something valid was dropped, otherwise reset the effect
                try
                {
                    // Only whether reading the "OrganizeVariable" format throws matters here; the
                    // returned value is discarded.
                    e.Data.GetData("OrganizeVariable");
                }
                catch
                {
                    format = false;
                }
                finally
                {
                    if (!format)
                    {
                        e.Effects = DragDropEffects.None;
                    }
                }
            }
            // Always marked handled so the TextBox's own drag-over handling does not reset the
            // effect chosen here.
            e.Handled = true;
        }

        private void Setting_Incrementer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Blocks the space key at key level, alongside the digit filter in
            // Setting_Incrementer_PreviewTextInput.
            e.Handled = (e.Key == Key.Space);
        }

        private void Setting_Incrementer_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects each text input that is not numeric, so the box only receives digits by
            // typing.
            e.Handled = !e.Text.IsNumeric();
        }

        private void Setting_Incrementer_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) || (e.Key == Key.Enter))
            {
                // Enter commits through the Incrementer setter, which pads, resets or rejects the
                // text as described there.
                Incrementer = Setting_Incrementer.Text;
                ClearKeyboardFocus();
            }
            else if (e.Key == Key.Escape)
            {
                //reset due to focus change
                Setting_Incrementer.Text = Incrementer;
                ClearKeyboardFocus();
            }
        }
        
        private void ResetIncrementer_Click(object sender, RoutedEventArgs e)
        {
            // Resets the counter to 1 at the current width, with a minimum of 3, the same rule the
            // setter applies to empty input.
            Incrementer = (1).ToString("D" + Math.Max(3, Incrementer?.Length ?? 3));
        }
        
        private void GeneralSettingsLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Switching to the general tab is queued on the dispatcher instead of running inside
            // the mouse-down handler.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                GeneralTab.IsSelected = true;
            }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Checkpoint enabled
        /// </summary>
        public bool Checkpoint
        {
            get { return SettingProvider.Instance.GetSetting("Checkpoint").GetValue<bool>("Enabled"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Checkpoint").GetValue<bool>("Enabled"))
                {
                    SettingProvider.Instance.GetSetting("Checkpoint").SetValue(value, "Enabled");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Logging enabled
        /// </summary>
        public bool Logging
        {
            get { return SettingProvider.Instance.GetSetting("LogEnabled").GetValue<bool>(); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("LogEnabled").GetValue<bool>())
                {
                    SettingProvider.Instance.GetSetting("LogEnabled").SetValue(value);

                    NotifyPropertyChanged();
                }
            }
        }
        #region License

        private string _email = null;
        public string Email
        {
            // Email and LicenseType are only display copies, refreshed by SetLicenseInformation.
            // Their setters notify on every assignment, even when the value is unchanged.
            get { return _email; }
            set
            {
                _email = value;
                NotifyPropertyChanged();
            }
        }

        private string _licenseType = null;
        public string LicenseType
        {
            get { return _licenseType; }
            set
            {
                _licenseType = value;
                NotifyPropertyChanged();
            }
        }

        private int _daysInTrial;
        public int DaysInTrial
        {
            get { return _daysInTrial; }
            set
            {
                _daysInTrial = value;
                NotifyPropertyChanged();
            }
        }

        private string _limeProcessStateDescription;
        public string LimeProcessStateDescription
        {
            get
            {
                return _limeProcessStateDescription;
            }
            set
            {
                _limeProcessStateDescription = value;
                NotifyPropertyChanged();
            }
        }

        private LicenseProcessState _limeProcessState = LicenseProcessState.Idle;
        public LicenseProcessState LimeProcessState
        {
            get
            {
                return _limeProcessState;
            }
            set
            {
                // A change of state also refreshes LimeProcessStateDescription from the enum's
                // description, so the bound progress text follows every state change.
                if (value != _limeProcessState)
                {
                    _limeProcessState = value;
                    NotifyPropertyChanged();
                    LimeProcessStateDescription = _limeProcessState.GetEnumDescription();
                }
            }
        }

        private void RequestTrialMailButton_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes the license display after the trial-request flow returns, in case it
            // changed the license.
            OnboardingLogic.ShowOnboardingTrialRequest(this);
            
            SetLicenseInformation();
        }

        private void RequestTrialExtensionButton_Click(object sender, RoutedEventArgs e)
        {
            ProcessHelper.StartProcess($"mailto:support@vendor.example?subject=Trial%20extension&body=Hi%20guys!%0D%0A%0D%0ACan%20I%20get%20a%20Solo%20trial%20extension%20please?%20My%20very%20very%20very%20good%20reason%20for%20not%20buying%20a%20license%20yet%20is%0D%0AA.%20My%20mom%20did%20not%20give%20me%20any%20allowance%20this%20week:(%0D%0AB.%20I%20spent%20all%20my%20money%20on%20sweets%20and%20candy:)%0D%0AC.%20Other,%20namely:%0D%0A%0D%0A");
        }

        private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // An empty key makes ActivateLicense ask the user for one.
            await ActivateLicense(string.Empty);
        }

        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            await DeactivateLicense();
        }

        private void BuyLicense_Click(object sender, RoutedEventArgs e)
        {
            // Opens the store page on the configured server. The query carries the current license
            // email and the license state in lower case.
            BrowserHelper.OpenInDefaultBrowser($"{SettingProvider.Instance.HEDGE_SERVER}/store/solo?email={LicenseController.Instance.LicenseInformation.Email}&ref=sfw-{LicenseController.Instance.LicenseInformation.LicenseState.ToString().ToLowerInvariant()}");
        }

        private void SetLicenseInformation()
        {
            LicenseType = LicenseController.Instance.LicenseInformation.LicenseTypeDescription;
            Email = LicenseController.Instance.LicenseInformation.Email;
        }

        /// <summary>
        /// The state is ActivateTrial only while the call runs. The display is then refreshed and
        /// any error left in LicenseInformation is reported.
        /// </summary>
        public async void RequestTrialLicense(string email)
        {
            LimeProcessState = LicenseProcessState.ActivateTrial;

            await LicenseController.Instance.ActivateTrial(email);

            LimeProcessState = LicenseProcessState.Idle;

            SetLicenseInformation();
            ShowActivationErrorIfNeeded();
        }

        public async Task<bool> ActivateLicense(string key)
        {
            var result = false;

            // With no key given, the user is prompted for one; the product-key validation from
            // LicenseController is handed to the input dialog. If the prompt returns empty,
            // nothing else runs and the method returns false.
            if (string.IsNullOrEmpty(key))
            {
                key = InputDialog.ShowDialog(this, Hedge.ActivateDialogTitle, Hedge.ActivateDialogDescription, Hedge.ActivateDialogActivateButton, Hedge.AlertCancel, LicenseController.Instance.ProductKeyValidation, string.Empty, string.Empty, Hedge.CueBannerActivationNumber);
            }

            if (!string.IsNullOrEmpty(key))
            {
                LimeProcessState = LicenseProcessState.ActivateLicense;

                result = (await LicenseController.Instance.ActivateLicense(key));

                //activate project license if needed
                if (result && string.IsNullOrEmpty(LicenseController.Instance.LicenseInformation.Email))
                {
                    List<string>? details = null;
                    // Keeps asking while the license stays in GRACE or CHECK_NEEDED. If the user
                    // cancels, DeactivateLicense is offered; if that moves the license out of
                    // those states, the loop ends, otherwise the form appears again.
                    while ((details == null) && (LicenseController.Instance.LicenseInformation.LicenseState.In(LicenseState.GRACE, LicenseState.CHECK_NEEDED)))
                    {
                        details = new MultipleInputDialog().AddInput(MultipleInputRuleType.NotEmpty, Hedge.CueBannerFirstName, LicenseController.Instance.LicenseInformation.FirstName)
                                                                .AddInput(MultipleInputRuleType.NotEmpty, Hedge.CueBannerLastName, LicenseController.Instance.LicenseInformation.LastName)
                                                                .AddInput(MultipleInputRuleType.NotEmpty, Hedge.CueBannerEmail, LicenseController.Instance.LicenseInformation.Email, new EmailValidationRule())
                                                                .ShowDialog(this, Hedge.ActivateDialogTitle, Hedge.UpdateLicenseDescription, MessageBoxButton.OKCancel);

                        if (details == null)
                        {
                            //User cancelled/closed the dialog;  No project license given, remove license
                            await DeactivateLicense();
                        }
                    }

                    if (details != null)
                    {
                        // The list order follows the AddInput calls: index 0 is the first name, 1
                        // the last name and 2 the email. A failed update shows a general error; it
                        // does not undo the activation.
                        if (!await LicenseController.Instance.UpdateLicenseInformation(details[2], details[0], details[1]))
                        {
                            AlertDialog.ShowDialog(this, Hedge.LicenseGeneralError, Hedge.GeneralErrorDescription);
                        }
                    }
                }

                // Returns to Idle and refreshes the display whether or not activation succeeded.
                // Errors are reported afterwards from LicenseInformation.Error.
                LimeProcessState = LicenseProcessState.Idle;

                SetLicenseInformation();

                ShowActivationErrorIfNeeded();
            }

            return result;
        }

        public async Task<bool> DeactivateLicense()
        {
            var result = false;

            // The custom dialog returns the integer attached to the chosen button. Only 1, the
            // deactivate button, goes on; cancel returns 0 and the method returns false.
            if (AlertDialog.ShowCustomDialog(this, Hedge.DeactivateDialogTitle, Hedge.DeactivateDialogDescription, new Tuple<string, bool, int>[] {
                        new Tuple<string, bool, int>(Hedge.DeactivateDialogDeactivateButton, false, 1),
                        new Tuple<string, bool, int>(Hedge.AlertCancel, true, 0)
                         }) == 1)
            {
                LimeProcessState = LicenseProcessState.DeactivateLicense;

                result = await LicenseController.Instance.DeactivateLicense();

                LimeProcessState = LicenseProcessState.Idle;

                SetLicenseInformation();

                ShowActivationErrorIfNeeded();
            }

            return result;
        }

        /// <summary>
        /// Does nothing when LicenseInformation.Error is NONE. Otherwise it maps the error to a
        /// localized title and description. Any error not listed falls to default and leaves both
        /// strings empty.
        /// </summary>
        private void ShowActivationErrorIfNeeded()
        {
            if (LicenseController.Instance.LicenseInformation.Error != LicenseError.NONE)
            {
                string title = string.Empty;
                string description = string.Empty;

                switch (LicenseController.Instance.LicenseInformation.Error)
                {
                    case LicenseError.TRIAL_ACTIVATION_DISABLED:
                        title = Hedge.LicenseTrialActivationError;
                        description = Hedge.LicenseErrorNotEligible;
                        break;
                    case LicenseError.INVALID_KEY:
                        title = Hedge.LicenseInvalidKey;
                        description = Hedge.LicenseErrorInvalidKey;
                        break;
                    case LicenseError.InvalidParameters:
                        title = Hedge.LicenseInvalidKey;
                        description = Hedge.LicenseErrorInvalidKey;
                        break;
                    case LicenseError.KEY_BLOCKED:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorBlocked;
                        break;
                    case LicenseError.KEY_IN_USE:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorAlreadyActivated;
                        break;
                    case LicenseError.KEY_OVERLOADED:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorNoActivationsLeft;
                        break;
                    case LicenseError.PROJECT_ACTIVATION_FAILED:
                        title = Hedge.LicenseActivationError;
                        description = Hedge.LicenseErrorActivateProjectLicenseFailed;
                        break;
                    case LicenseError.WEB_REQUEST_FAILED:
                        title = Hedge.LicenseGeneralError;
                        description = Hedge.LicenseErrorGeneral;
                        break;
                    case LicenseError.WEB_RESPONSE_FAILED:
                        title = Hedge.LicenseActivationError;
                        // For a failed web response, the description text comes from the license
                        // information itself, not from a fixed resource.
                        description = LicenseController.Instance.LicenseInformation.ErrorDescription;
                        break;
                    case LicenseError.OFFLINE:
                        title = Hedge.LicenseOfflineError;
                        description = Hedge.LicenseErrorOffline;
                        break;
                    default:
                        break;
                }

                // The offline error gets an extra button; choosing it (result 1) opens the
                // activation help page in the browser.
                if (LicenseController.Instance.LicenseInformation.Error == LicenseError.OFFLINE)
                {
                    // Both alerts are queued on the dispatcher, so they appear after the calling
                    // handler has finished updating state and the display.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (AlertDialog.ShowCustomDialog(this, title, description, new Tuple<string, bool, int>[] {
                                    new Tuple<string, bool, int>(Hedge.AlertMoreInfo, false, 1),
                                    new Tuple<string, bool, int>(Hedge.AlertOk, true, 0)
                                         }) == 1)
                        {
                            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/docs/activation");
                        }
                    }), DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AlertDialog.ShowDialog(this, title, description);
                    }), DispatcherPriority.Normal);
                }
            }
        }
        #endregion

        #region transfer
        /// <summary>
        /// Asynchronous IO reading enabled
        /// </summary>
        public bool AsyncIORead
        {
            get { return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIORead"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIORead"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue(value, "AsyncIORead");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Asynchronous IO writing enabled
        /// </summary>
        public bool AsyncIOWrite
        {
            get { return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIOWrite"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIOWrite"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue(value, "AsyncIOWrite");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Read cache enabled
        /// </summary>
        public bool UseReadCache
        {
            get { return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("ReadCache"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("ReadCache"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue(value, "ReadCache");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Write cache enabled
        /// </summary>
        public bool UseWriteCache
        {
            get { return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("WriteCache"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("WriteCache"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue(value, "WriteCache");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Flush immediately enabled
        /// </summary>
        public bool FlushImmediately
        {
            get { return SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("FlushImmediately"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("FlushImmediately"))
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue(value, "FlushImmediately");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// BufferSize
        /// </summary>
        public int BufferSize
        {
            get { return SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("BufferSize"); }
            set
            {
                try
                {
                    // Only multiples of 512 are kept. For example, 4096 is stored, while 1000
                    // falls back to 16777216, which is itself a multiple of 512. Zero also passes
                    // this test.
                    if (value % 512 == 0)
                    {
                        if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("BufferSize"))
                        {
                            SettingProvider.Instance.GetSetting("IOParameters").SetValue(value, "BufferSize");
                        }
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("IOParameters").SetValue(16777216, "BufferSize");                        
                    }
                }
                catch
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue(16777216, "BufferSize");
                }

                // Notifies on every assignment, so a binding that pushed a rejected value reads
                // back the replacement that was stored.
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// ThreadConcurrency
        /// </summary>
        public int ThreadConcurrency
        {
            get { return SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("ThreadConcurrency"); }
            set
            {
                try
                {
                    // Negative values are stored as 0, and the getter then reports 0.
                    if (value >= 0)
                    {
                        if (value != SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("ThreadConcurrency"))
                        {
                            SettingProvider.Instance.GetSetting("IOParameters").SetValue(value, "ThreadConcurrency");
                        }
                    }
                    else
                    {
                        SettingProvider.Instance.GetSetting("IOParameters").SetValue(0, "ThreadConcurrency");
                    }
                }
                catch
                {
                    SettingProvider.Instance.GetSetting("IOParameters").SetValue(0, "ThreadConcurrency");
                }

                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Write/create files
        /// </summary>
        public bool WriteFiles
        {
            get { return SettingProvider.Instance.WriteFiles; }
            set
            {
                if (value != SettingProvider.Instance.WriteFiles)
                {
                    SettingProvider.Instance.WriteFiles = value;
                    NotifyPropertyChanged();

                    // Turning file writing off also clears the settings that depend on it. Each
                    // one goes through its own setter, so each raises its own change notification.
                    if (!value)
                    {
                        //reset all dependent settings
                        WriteHashing = false;
                        WriteFileAttributes = false;
                        Verification = false;
                        HashType = HashTypeEnum.Disabled;
                    }
                }
            }
        }

        /// <summary>
        /// Write/creat metadata files
        /// </summary>
        public bool WriteFileAttributes
        {
            get { return SettingProvider.Instance.WriteFileAttributes; }
            set
            {
                if (value != SettingProvider.Instance.WriteFileAttributes)
                {
                    SettingProvider.Instance.WriteFileAttributes = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Read hash-codes
        /// </summary>
        public bool ReadHashing
        {
            get { return SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("ReadHashing"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("ReadHashing"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue(value, "ReadHashing");
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Write hash-codes
        /// </summary>
        public bool WriteHashing
        {
            get { return SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("WriteHashing"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("WriteHashing"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue(value, "WriteHashing");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Verify hash-code after transfer
        /// </summary>
        public bool Verification
        {
            get { return SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("Verification"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("Verification"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue(value, "Verification");

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Hashcode hashtype
        /// </summary>
        public HashTypeEnum HashType
        {
            get { return SettingProvider.Instance.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType"); }
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue(value, "HashType");

                    NotifyPropertyChanged();
                }
            }
        }

        private void HashTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a HashTypeEnum selection is written to the setting; any other selected item is
            // ignored.
            if (sender != null && sender is ComboBox)
            {
                var comboBox = (sender as ComboBox);
                if (comboBox.SelectedItem is HashTypeEnum)
                {
                    HashType = (HashTypeEnum)comboBox.SelectedItem;
                }
            }
        }
        #endregion

        #region connect
        private string _connectClientName = null;
        public string ConnectClientName
        {
            get
            {
                return _connectClientName;
            }
            set
            {
                // The client name, id and processing flag are held only in memory in this window
                // and notify only on a real change.
                if (value != _connectClientName)
                {
                    _connectClientName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _connectClientId = null;
        public string ConnectClientId
        {
            get
            {
                return _connectClientId;
            }
            set
            {
                if (value != _connectClientId)
                {
                    _connectClientId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _connectProcessingRequest = false;
        public bool ConnectProcessingRequest
        {
            get
            {
                return _connectProcessingRequest;
            }
            set
            {
                if (value != _connectProcessingRequest)
                {
                    _connectProcessingRequest = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ConnectEnabled
        {
            get
            {
                throw new NotImplementedException("Connect 2.0 not yet implemented for Solo");
            }
            set
            {
                throw new NotImplementedException("Connect 2.0 not yet implemented for Solo");
            }
        }

        public bool ConnectResetCode
        {
            get
            {
                throw new NotImplementedException("Connect 2.0 not yet implemented for Solo");
            }
            set
            {
                throw new NotImplementedException("Connect 2.0 not yet implemented for Solo");
            }
        }

        private async void GenerateConnectAccessCode_Click(object sender, RoutedEventArgs e)
        {
            // The prompt is prefilled with the client name stored under the Connect setting. A
            // cancelled or empty answer does nothing.
            var clientName = InputDialog.ShowDialog(this, Hedge.ConnectClientNameInputTitle, Hedge.ConnectClientNameInputDescription, Hedge.AlertOk, Hedge.AlertCancel, null, string.Empty, SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ClientName"));
            if (!string.IsNullOrEmpty(clientName))
            {
                // Set before the request starts; CreateNewClient clears it again when it finishes.
                ConnectProcessingRequest = true;

                await Application.Current?.Dispatcher.Invoke(() =>
                {
                    return CreateNewClient(clientName, true);
                }, DispatcherPriority.Normal);
            }
        }

        private async Task CreateNewClient(string clientName, bool resetCurrentClient)
        {
            try
            {
                if (resetCurrentClient)
                {
                    // The client name is assigned on a worker thread. If that fails, the
                    // no-internet alert is queued back onto the UI dispatcher.
                    await Task.Run(() =>
                    {
                        try
                        {
                            ConnectClientName = clientName;
                        }
                        catch
                        {
                            if (!resetCurrentClient)
                            {
                                SettingProvider.Instance.GetSetting("Connect").SetValue(false, "Enabled");
                                NotifyPropertyChanged("ConnectEnabled");
                            }

                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                AlertDialog.ShowDialog(this, Hedge.WarningConnectNoInternetTitle, Hedge.WarningConnectNoInternetDescription);
                            }), DispatcherPriority.Normal);
                        }
                    });
                }

                ConnectProcessingRequest = false;
            }
            catch
            {
                if (!resetCurrentClient)
                {
                    SettingProvider.Instance.GetSetting("Connect").SetValue(false, "Enabled");
                    NotifyPropertyChanged("ConnectEnabled");
                }

                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AlertDialog.ShowDialog(this, Hedge.WarningConnectNoInternetTitle, Hedge.WarningConnectNoInternetDescription);
                }), DispatcherPriority.Normal);
            }

            // Clears the processing flag on both the success path and the failure path.
            ConnectProcessingRequest = false;
        }

        private void ConnectLearnMore_Click(object sender, RoutedEventArgs e)
        {
            FenleNex.Win.SharedDependencies.Utilities.Browser.BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/docs/connect");
        }

        private void DownloadConnect_Click(object sender, RoutedEventArgs e)
        {
            FenleNex.Win.SharedDependencies.Utilities.Browser.BrowserHelper.OpenInDefaultBrowser("https://vendor.example/connect");
        }
        #endregion
        private void Button_CloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Selects the stored hash type before subscribing to SelectionChanged, so this first
            // assignment is not written back as a user change.
            HashTypes.SelectedItem = HashType;
            HashTypes.SelectionChanged += HashTypes_SelectionChanged;
        }

        private void ConnectTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            throw new NotImplementedException("Connect 2.0 not yet implemented for Solo");
        }

        private void SettingTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Leaving a tab drops keyboard focus from the box being edited.
            ClearKeyboardFocus();
        }

        private void SettingsDialog_Activated(object sender, EventArgs e)
        {
            NotifyPropertyChanged("CurrentDate");
        }

        private void SettingsDialog_Deactivated(object sender, EventArgs e)
        {
            // Losing window activation also drops keyboard focus from the box being edited.
            ClearKeyboardFocus();
        }

        private void ClearKeyboardFocus()
        {
            // Moves focus to SettingTabs' parent so that whichever text box was being edited loses
            // focus. Enter, Escape, tab changes and window deactivation all use this.
            UIHelper.SetFocusToParent(SettingTabs);    
        }

        #region IDisposable Support
        public void Dispose()
        {

        }

      
        #endregion
    }
}
