/*
 * Builds and shows a modal alert with a title, a description, up to four buttons, an optional
 * opt-out checkbox and an optional spinner. Constructors map the caller's button spec onto four
 * fixed buttons in the order Ok, Cancel, Yes, No. The private constructor gives those buttons the
 * Tags 0 to 3, which index the per-button callback, close-flag and return-value arrays. The static
 * show methods create the dialog on the application's dispatcher, store it in the shared
 * _alertDialog and call ShowDialog. The blocking ones then return the static _result that
 * Button_Click wrote. Text starting with "md:" is turned into bold, italic, underlined or
 * struck-through runs.
 */
using Localization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Effects;

namespace OffShoot.Dialogs
{
    /// <summary>
    /// Interaction logic for AlertDialog.xaml
    /// </summary>
    public partial class AlertDialog : Window
    {
        #region Private Variables
        /// <summary>
        /// The dialog most recently shown through the static methods; the timeout path closes it,
        /// and Button_Click clears it after a closing click.
        /// </summary>
        private static AlertDialog? _alertDialog;
        /// <summary>
        /// Written by Button_Click and returned by the blocking show methods once ShowDialog
        /// unblocks; it is static, so every instance shares it and it holds whichever click came
        /// last.
        /// </summary>
        private static int _result;
        /// <summary>
        /// Per-button callbacks indexed by button Tag: 0 Ok, 1 Cancel, 2 Yes, 3 No.
        /// </summary>
        private Action[]? _actions;
        /// <summary>
        /// Per-button close flags with the same indexing; while this is null, every click closes
        /// the dialog.
        /// </summary>
        private bool[]? _closeOnClick;
        /// <summary>
        /// Per-button ints with the same indexing; when set, they are returned instead of
        /// MessageBoxResult values.
        /// </summary>
        private int[]? _returnValues;
        /// <summary>
        /// Runs on any button click, but only while the opt-out checkbox is checked.
        /// </summary>
        private Action? _alertOptOut;
        private string _title;
        private string _description;
        #endregion  //Private Variables

        #region Public Variables
        /// <summary>
        /// Text prefixed with "md:" goes through the markdown parser, and other text is shown as
        /// is; a null value throws on StartsWith.
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                if (_title.StartsWith("md:"))
                    ProcessMarkDownText(TitleBlock, _title);
                else
                    TitleBlock.Text = _title;
            }
        }

        /// <summary>
        /// Same routing as Title, but into DescriptionBlock.
        /// </summary>
        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                if (_description.StartsWith("md:"))
                    ProcessMarkDownText(DescriptionBlock, _description);
                else
                    DescriptionBlock.Text = _description;
            }
        }
        #endregion  //Public Variables

        #region Constructors
        /// <summary>
        /// Maps a standard MessageBoxButton choice onto the fixed buttons by hiding the ones that
        /// do not apply and giving one of them the initial keyboard focus.
        /// </summary>
        public AlertDialog(Window? owner, string title, string description, MessageBoxButton buttons, Tuple<bool, Action>? alertOptOut = null, bool animatedSpinner = false) : this()
        {
            DialogHelper.SetStartupLocation(this, owner);

            Title = title;
            Description = description;
            if (description.StartsWith("md:"))
                ProcessMarkDownText(DescriptionBlock, description);
            else
                DescriptionBlock.Text = description;

            if (alertOptOut != null)
            {
                // Item1 true picks the session-only opt-out label; Item2 is the callback stored
                // for Button_Click.
                AlertOptOut.Content = alertOptOut.Item1 ? Localized.AlertDialogOptOutSession : Localized.AlertDialogOptOut;
                _alertOptOut = alertOptOut.Item2;
                AlertOptOut.Visibility = Visibility.Visible;
            }
            else
            {
                AlertOptOut.Visibility = Visibility.Collapsed;
            }

            // For example, YesNo hides Ok and Cancel and focuses No, so Button_Click reports
            // MessageBoxResult.Yes or No depending on which visible button is clicked.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    ButtonYes.Visibility = Visibility.Collapsed;
                    ButtonNo.Visibility = Visibility.Collapsed;
                    ButtonCancel.Visibility = Visibility.Collapsed;
                    ButtonOk.Focus();
                    break;
                case MessageBoxButton.OKCancel:
                    ButtonYes.Visibility = Visibility.Collapsed;
                    ButtonNo.Visibility = Visibility.Collapsed;
                    ButtonCancel.Focus();
                    break;
                case MessageBoxButton.YesNoCancel:
                    ButtonOk.Visibility = Visibility.Collapsed;
                    ButtonCancel.Focus();
                    break;
                case MessageBoxButton.YesNo:
                    ButtonOk.Visibility = Visibility.Collapsed;
                    ButtonCancel.Visibility = Visibility.Collapsed;
                    ButtonNo.Focus();
                    break;
            }

            if (animatedSpinner)
            {
                this.AnimatedSpinner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Entries fill the Ok, Cancel, Yes and No slots in that order, so entry 2's label appears
        /// on ButtonYes and its click runs entry 2's action. Item2 true focuses that button; if
        /// several are true, the last one processed keeps focus. More than four entries throws, and
        /// null is treated as empty, which leaves every button hidden.
        /// </summary>
        public AlertDialog(Window? owner, string title, string description, Tuple<string, bool, Action>[] buttons, Tuple<bool, Action>? alertOptOut = null, bool animatedSpinner = false) : this()
        {
            if (buttons?.Length > 4)
                throw new NotImplementedException();
            buttons ??= Array.Empty<Tuple<string, bool, Action>>();

            DialogHelper.SetStartupLocation(this, owner);
            Title = title;
            Description = description;

            if (alertOptOut != null)
            {
                AlertOptOut.Content = alertOptOut.Item1 ? Localized.AlertDialogOptOutSession : Localized.AlertDialogOptOut;
                _alertOptOut = alertOptOut.Item2;
                AlertOptOut.Visibility = Visibility.Visible;
            }
            else
            {
                AlertOptOut.Visibility = Visibility.Collapsed;
            }

            ButtonOk.Visibility = Visibility.Collapsed;
            ButtonCancel.Visibility = Visibility.Collapsed;
            ButtonYes.Visibility = Visibility.Collapsed;
            ButtonNo.Visibility = Visibility.Collapsed;

            if (buttons!.Length > 0)
            {
                // With _returnValues left null, Button_Click still reports a MessageBoxResult for
                // the clicked slot, so clicking entry 2 (ButtonYes) yields Yes whatever its label
                // says.
                _actions = buttons.Select(b => b.Item3).ToArray();
                ButtonOk.Visibility = Visibility.Visible;
                ButtonOk.Content = buttons[0].Item1;
                if (buttons[0].Item2)
                    ButtonOk.Focus();
            }

            if (buttons!.Length > 1)
            {
                ButtonCancel.Visibility = Visibility.Visible;
                ButtonCancel.Content = buttons[1].Item1;
                if (buttons[1].Item2)
                    ButtonCancel.Focus();
            }

            if (buttons!.Length > 2)
            {
                ButtonYes.Visibility = Visibility.Visible;
                ButtonYes.Content = buttons[2].Item1;
                if (buttons[2].Item2)
                    ButtonYes.Focus();
            }

            if (buttons!.Length > 3)
            {
                ButtonNo.Visibility = Visibility.Visible;
                ButtonNo.Content = buttons[3].Item1;
                if (buttons[3].Item2)
                    ButtonNo.Focus();
            }

            if(animatedSpinner)
            {
                this.AnimatedSpinner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Like the previous constructor, but each entry's Item4 says whether clicking it closes
        /// the dialog, so a button can run its action and leave the dialog open; there is no
        /// spinner option.
        /// </summary>
        public AlertDialog(Window? owner, string title, string description, Tuple<string, bool, Action, bool>[] buttons, Tuple<bool, Action>? alertOptOut = null) : this()
        {
            if (buttons?.Length > 4)
                throw new NotImplementedException();
            buttons ??= Array.Empty<Tuple<string, bool, Action, bool>>();

            DialogHelper.SetStartupLocation(this, owner);
            Title = title;
            Description = description;

            if (alertOptOut != null)
            {
                AlertOptOut.Content = alertOptOut.Item1 ? Localized.AlertDialogOptOutSession : Localized.AlertDialogOptOut;
                _alertOptOut = alertOptOut.Item2;
                AlertOptOut.Visibility = Visibility.Visible;
            }
            else
            {
                AlertOptOut.Visibility = Visibility.Collapsed;
            }

            ButtonOk.Visibility = Visibility.Collapsed;
            ButtonCancel.Visibility = Visibility.Collapsed;
            ButtonYes.Visibility = Visibility.Collapsed;
            ButtonNo.Visibility = Visibility.Collapsed;

            if (buttons!.Length > 0)
            {
                _actions = buttons.Select(b => b.Item3).ToArray();
                _closeOnClick = buttons.Select(b => b.Item4).ToArray();
                ButtonOk.Visibility = Visibility.Visible;
                ButtonOk.Content = buttons[0].Item1;
                if (buttons[0].Item2)
                    ButtonOk.Focus();
            }

            if (buttons!.Length > 1)
            {
                ButtonCancel.Visibility = Visibility.Visible;
                ButtonCancel.Content = buttons[1].Item1;
                if (buttons[1].Item2)
                    ButtonCancel.Focus();
            }

            if (buttons!.Length > 2)
            {
                ButtonYes.Visibility = Visibility.Visible;
                ButtonYes.Content = buttons[2].Item1;
                if (buttons[2].Item2)
                    ButtonYes.Focus();
            }

            if (buttons!.Length > 3)
            {
                ButtonNo.Visibility = Visibility.Visible;
                ButtonNo.Content = buttons[3].Item1;
                if (buttons[3].Item2)
                    ButtonNo.Focus();
            }
        }

        /// <summary>
        /// Entries carry an int instead of an action; the clicked button's int becomes _result,
        /// which ShowCustomDialog returns.
        /// </summary>
        public AlertDialog(Window? owner, string title, string description, Tuple<string, bool, int>[] buttons, Tuple<bool, Action>? alertOptOut = null, bool animatedSpinner = false) : this()
        {
            if (buttons?.Length > 4)
                throw new NotImplementedException();

            DialogHelper.SetStartupLocation(this, owner);
            Title = title;
            Description = description;

            if (alertOptOut != null)
            {
                AlertOptOut.Content = alertOptOut.Item1 ? Localized.AlertDialogOptOutSession : Localized.AlertDialogOptOut;
                _alertOptOut = alertOptOut.Item2;
                AlertOptOut.Visibility = Visibility.Visible;
            }
            else
            {
                AlertOptOut.Visibility = Visibility.Collapsed;
            }

            ButtonOk.Visibility = Visibility.Collapsed;
            ButtonCancel.Visibility = Visibility.Collapsed;
            ButtonYes.Visibility = Visibility.Collapsed;
            ButtonNo.Visibility = Visibility.Collapsed;

            if (buttons!.Length > 0)
            {
                // For example, with {("Save", true, 5), ("Discard", false, 7)}, clicking Discard
                // (ButtonCancel, Tag 1) sets _result to 7.
                _returnValues = buttons.Select(b => b.Item3).ToArray();
                ButtonOk.Visibility = Visibility.Visible;
                ButtonOk.Content = buttons[0].Item1;
                if (buttons[0].Item2)
                    ButtonOk.Focus();
            }

            if (buttons!.Length > 1)
            {
                ButtonCancel.Visibility = Visibility.Visible;
                ButtonCancel.Content = buttons[1].Item1;
                if (buttons[1].Item2)
                    ButtonCancel.Focus();
            }

            if (buttons!.Length > 2)
            {
                ButtonYes.Visibility = Visibility.Visible;
                ButtonYes.Content = buttons[2].Item1;
                if (buttons[2].Item2)
                    ButtonYes.Focus();
            }

            if (buttons!.Length > 3)
            {
                ButtonNo.Visibility = Visibility.Visible;
                ButtonNo.Content = buttons[3].Item1;
                if (buttons[3].Item2)
                    ButtonNo.Focus();
            }

            if (animatedSpinner)
            {
                this.AnimatedSpinner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Every public constructor chains here first, so the Tags that index the per-button arrays
        /// are set before any click can happen.
        /// </summary>
        private AlertDialog()
        {
            InitializeComponent();
            ButtonOk.Tag = 0;
            ButtonCancel.Tag = 1;
            ButtonYes.Tag = 2;
            ButtonNo.Tag = 3;
            this._actions = null;
            // The public constructors then call SetStartupLocation, which may switch this to
            // CenterScreen.
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        #endregion  //Constructors

        #region Public Methods
        /// <summary>
        /// Runs synchronously on the dispatcher, so callers on other threads still get a result.
        /// _result is reset to None so that closing without a button returns None. Returns Cancel
        /// when no Application exists.
        /// </summary>
        public static MessageBoxResult ShowDialog(DependencyObject? owner, string title, string description, MessageBoxButton buttons = MessageBoxButton.OK, Tuple<bool, Action>? alertOptOut = null)
        {
            if (Application.Current != null)
            {
                // Invoke blocks until the modal ShowDialog returns, so the lambda reads _result
                // only after Button_Click has set it.
                return (MessageBoxResult)Application.Current.Dispatcher.Invoke<int>(() =>
                {
                    _result = (int)MessageBoxResult.None;
                    // Without an owner element, the application's main window becomes the owner.
                    Window? mainWindow = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;
                    _alertDialog = new AlertDialog(mainWindow, title, description, buttons, alertOptOut);
                    _alertDialog.ShowDialog();
                    return _result;
                });
            }
            return MessageBoxResult.Cancel;
        }

        /// <summary>
        /// Returns the int paired with the clicked button, or -1 when no Application exists or the
        /// dialog is closed without a button.
        /// </summary>
        public static int ShowCustomDialog(DependencyObject? owner, string title, string description, Tuple<string, bool, int>[] buttons, Tuple<bool, Action>? optOut = null)
        {
            if (Application.Current != null)
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // -1 is what a close without any button click returns.
                    _result = -1;
                    Window? mainWindow = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;
                    _alertDialog = new AlertDialog(mainWindow, title, description, buttons, optOut);
                    _alertDialog.ShowDialog();
                    return _result;
                });
            }
            return -1;
        }

        /// <summary>
        /// Shows a dialog the caller built and returns _result. _result is not reset first, so a
        /// close without a click returns whatever the previous dialog left in it.
        /// </summary>
        public static int ShowDialogObject(AlertDialog alertDialog)
        {
            if (Application.Current != null)
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Storing the dialog lets Button_Click clear the shared reference when this
                    // dialog closes.
                    _alertDialog = alertDialog;
                    try
                    {
                        _alertDialog.ShowDialog();
                    }
                    catch (Exception)
                    {
                        //Handle race condition where you call close too fast
                    }
                    return _result;
                });
            }
            return -1;
        }

        /// <summary>
        /// Closing from outside ends ShowDialogObject's wait without Button_Click writing _result.
        /// </summary>
        public static void CloseDialogObject(AlertDialog alertDialog)
        {
            alertDialog.Close();
        }


        /// <summary>
        /// This is meant to display a single alert that has up to 4 buttons
        /// </summary>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="buttons"></param>
        public static void Show(DependencyObject? owner, string title, string description, MessageBoxButton buttons, Tuple<bool, Action>? alertOptOut = null)
        {
            // BeginInvoke queues the dialog and returns at once, so the caller gets no result and
            // learns of clicks only through the opt-out callback; nothing happens without an
            // Application.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Window? mainWindow = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;
                _alertDialog = new AlertDialog(mainWindow, title, description, buttons, alertOptOut);
                _alertDialog.ShowDialog();
            });
        }

        /// <summary>
        /// Same fire-and-forget pattern, with labelled callback buttons and an optional spinner.
        /// </summary>
        public static void Show(DependencyObject? owner, string title, string description, Tuple<string, bool, Action>[] buttons = null, Tuple<bool, Action>? optOut = null, bool animatedSpinner = false)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Window? mainWindow = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;
                _alertDialog = new AlertDialog(mainWindow, title, description, buttons, optOut, animatedSpinner);
                _alertDialog.ShowDialog();
            });
        }

        /// <summary>
        /// Fire-and-forget dialog with per-button close flags. When timeout is zero or more and
        /// timeOutAction is given, a second queued task closes the dialog after timeout
        /// milliseconds and runs timeOutAction.
        /// </summary>
        public static void Show(DependencyObject? owner, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action timeOutAction = null, Tuple<bool, Action>? alertOptOut = null)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Window? mainWindow = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;
                _alertDialog = new AlertDialog(mainWindow, title, description, buttons, alertOptOut);
                _alertDialog.ShowDialog();
            });

            if (timeout > -1 && timeOutAction != null)
            {
                // This is queued at Background priority after the Normal-priority show call, so it
                // is processed inside the modal dialog's message loop, when _alertDialog already
                // refers to the new dialog.
                Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    var localDialog = _alertDialog;
                    var cancellationTokenSource = new CancellationTokenSource();
                    var cancellationToken = cancellationTokenSource.Token;

                    // A close by any other route cancels the delay, so Task.Delay throws, the
                    // catch swallows it and timeOutAction never runs.
                    localDialog.Closed += (s, e) =>
                    {
                        cancellationTokenSource.Cancel();
                    };

                    try
                    {
                        // For example, with timeout 5000, if no button has closed the dialog
                        // within five seconds, it is closed here and timeOutAction runs once.
                        await Task.Delay(timeout, cancellationToken);
                        _alertDialog.Close();
                        _alertDialog = null;
                        timeOutAction.Invoke();
                    }
                    catch
                    {
                        //Task was cancelled, do nothing
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);    //Had to lower this priority obsessively to accomodate controllers being able to initialize
            }
        }
        #endregion  //Public Methods

        #region Event Handlers
        /// <summary>
        /// Gives back which option was selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The Tag gives the clicked button's slot; its callback runs before the opt-out
            // callback, before the result is written and before any close.
            if (_actions != null && (int)((sender as System.Windows.Controls.Button).Tag) <= _actions.Length)
                _actions[(int)((sender as System.Windows.Controls.Button).Tag)]?.Invoke();

            // The opt-out callback runs whichever button is clicked, as long as the box is
            // checked.
            if (_alertOptOut != null)
            {
                if (AlertOptOut.IsChecked.HasValue)
                {
                    if (AlertOptOut.IsChecked.Value)
                    {
                        _alertOptOut();
                    }
                }
            }

            // Custom ints take precedence; otherwise the button's identity maps to a
            // MessageBoxResult, and anything else yields None.
            if (_returnValues != null)
                _result = _returnValues[(int)((sender as System.Windows.Controls.Button).Tag)];
            else if (sender == ButtonOk)
                _result = (int)MessageBoxResult.OK;
            else if (sender == ButtonYes)
                _result = (int)MessageBoxResult.Yes;
            else if (sender == ButtonNo)
                _result = (int)MessageBoxResult.No;
            else if (sender == ButtonCancel)
                _result = (int)MessageBoxResult.Cancel;
            else
                _result = (int)MessageBoxResult.None;

            // Points the shared reference at this dialog when it is empty; a closing click clears
            // it again below.
            if (_alertDialog == null)
                _alertDialog = this;

            // When flags are present, only a slot whose flag is true closes the dialog, but
            // _result is still written, so a later close returns the value of the last slot
            // clicked.
            if (_closeOnClick == null || _closeOnClick[(int)((sender as System.Windows.Controls.Button).Tag)])
            {
                Close();
                _alertDialog = null;
            }
        }
        #endregion  //Event Handlers

        #region Private
        /// <summary>
        /// Strips the three-character "md:" prefix and scans the text character by character,
        /// collecting plain text in tempText. On an opening marker such as *bold*, it adds the
        /// collected text as an inline, finds the next identical marker and adds the text between
        /// them as a styled Run. It then moves x to the closing marker's last character so that x++
        /// steps past it. For example, "md:a *bold*b*bold* c" yields "a ", a bold "b" and " c".
        /// </summary>
        private void ProcessMarkDownText(System.Windows.Controls.TextBlock textBlock, string text)
        {
            textBlock.Text = string.Empty;

            // Get Rid MarkDown character here (md: ?)
            text = text.Remove(0, 3);

            string tempText = string.Empty;
            for (int x = 0; x < text.Length; x++)
            {
                // A marker counts only when it passes this bounds test. If no closing marker
                // follows, the text collected so far is still added, x is not advanced, and so the
                // opening '*' is dropped while the rest of the marker is kept as plain text.
                if (x + 6 < text.Length - 1 && text.Substring(x, 6) == "*bold*")
                {
                    textBlock.Inlines.Add(tempText);
                    tempText = string.Empty;

                    if (text.IndexOf("*bold*", x + 6) > -1)
                    {
                        textBlock.Inlines.Add(new Run(text.Substring(x + 6, text.IndexOf("*bold*", x + 6) - x - 6)) { FontWeight = FontWeights.Bold });
                        // The index of the closing marker plus 5 lands on its final '*'; the
                        // italic, underline and strikethrough branches use their marker length
                        // minus one in the same way.
                        x = text.IndexOf("*bold*", x + 6) + 5;
                    }
                }
                else if (x + 8 < text.Length - 1 && text.Substring(x, 8) == "*italic*")
                {
                    textBlock.Inlines.Add(tempText);
                    tempText = string.Empty;

                    if (text.IndexOf("*italic*", x + 8) > -1)
                    {
                        textBlock.Inlines.Add(new Run(text.Substring(x + 8, text.IndexOf("*italic*", x + 8) - x - 8)) { FontStyle = FontStyles.Italic });
                        x = text.IndexOf("*italic*", x + 8) + 7;
                    }
                }
                else if (x + 11 < text.Length - 1 && text.Substring(x, 11) == "*underline*")
                {
                    textBlock.Inlines.Add(tempText);
                    tempText = string.Empty;

                    if (text.IndexOf("*underline*", x + 11) > -1)
                    {
                        textBlock.Inlines.Add(new Run(text.Substring(x + 11, text.IndexOf("*underline*", x + 11) - x - 11)) { TextDecorations = TextDecorations.Underline });
                        x = text.IndexOf("*underline*", x + 11) + 10;
                    }
                }
                else if (x + 15 < text.Length - 1 && text.Substring(x, 15) == "*strikethrough*")
                {
                    textBlock.Inlines.Add(tempText);
                    tempText = string.Empty;

                    if (text.IndexOf("*strikethrough*", x + 15) > -1)
                    {
                        textBlock.Inlines.Add(new Run(text.Substring(x + 15, text.IndexOf("*strikethrough*", x + 15) - x - 15)) { TextDecorations = TextDecorations.Strikethrough });
                        x = text.IndexOf("*strikethrough*", x + 15) + 14;
                    }
                }
                else
                {
                    tempText += text[x];
                }
            }
            // Adds the plain text that follows the last marker, or all of the text when no marker
            // matched.
            if (tempText.Length > 0)
                textBlock.Inlines.Add(tempText);
        }
        #endregion  //Private

        #region Property Changed
        public event PropertyChangedEventHandler? PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion  //Property Changed
    }
}
