/*
 * Shows a modal single-line text prompt and returns the entered string, or null when it is
 * cancelled or closed. A static ShowDialog builds an instance through one of two private
 * constructors, shows it modally and then reads the static _returnValue, which Button_Click sets
 * only for the OK button. Validation runs on load, on every text change, on key release and on
 * each focus change. It enables OK, and it shows the error border and help text only after the
 * field has lost focus. On key release the text can first be rewritten by an optional replace
 * function, and Enter or Escape then go through Button_Click.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using OffShoot.Controls;


namespace OffShoot.Dialogs
{
    /// <summary>
    /// Interaction logic for InputDialog.xaml
    /// </summary>
    public partial class InputDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Static reference to the dialog being shown, so Button_Click closes whichever dialog the
        /// latest ShowDialog opened.
        /// </summary>
        private static InputDialog _inputDialog;
        /// <summary>
        /// Result shared by all instances; ShowDialog resets it to null before showing, so anything
        /// other than OK yields null.
        /// </summary>
        private static string _returnValue;
        /// <summary>
        /// Button layout of the most recently built dialog; TxtInput_KeyUp reads it to decide
        /// whether Enter on invalid input or Escape may cancel.
        /// </summary>
        private static MessageBoxButton _messageBoxButton;

        /// <summary>
        /// Optional rule; when null, any non-empty text counts as valid.
        /// </summary>
        private ValidationRule _validationRule;
        /// <summary>
        /// Optional transform applied to the whole text after every key release.
        /// </summary>
        private Func<string, string> _replaceFunc;
        /// <summary>
        /// Error brush captured from the XAML border, because ValidateInput swaps in Transparent
        /// whenever input is valid or pristine.
        /// </summary>
        private static Brush _validationBorderBrush;

        bool _inputValid;
        /// <summary>
        /// Raised through PropertyChanged for bindings; ValidateInput updates it only when a
        /// validation rule is set, so without a rule it keeps its last value.
        /// </summary>
        public bool InputValid
        {
            get
            {
                return this._inputValid;
            }
            set
            {
                this._inputValid = value;
                this.NotifyPropertyChanged("InputValid");
            }
        }

        string _title;
        /// <summary>
        /// The constructors write TitleBlock.Text directly and do not go through this property.
        /// </summary>
        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
                this.NotifyPropertyChanged("Title");
            }
        }

        string _description;
        public string Description
        {
            get
            {
                return this._description;
            }
            set
            {
                this._description = value;
                this.NotifyPropertyChanged("Description");
            }
        }

        // Overload
        private InputDialog(Window owner, string title, string description, string buttonOkText, string buttonCancelText, ValidationRule validationRule = null, string validationHelpText = "", string defaultValue = "", string cueBanner = "", Func<string, string> replaceFunc = null)
            : this(owner, title, description, validationRule, validationHelpText, defaultValue, cueBanner, replaceFunc)
        {
            // Runs after the chained constructor, so these labels replace the XAML ones; the
            // layout stays OKCancel because no buttons argument is passed on.
            ButtonOk.Content = buttonOkText;
            ButtonCancel.Content = buttonCancelText;
        }

        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent has created the controls
        /// before they are filled.
        /// </summary>
        private InputDialog(Window owner, string title, string description = "", ValidationRule validationRule = null, string validationHelpText = "", string defaultValue = "", string cueBanner = "", Func<string, string> replaceFunc = null, MessageBoxButton buttons = MessageBoxButton.OKCancel)
            : this()
        {
            DialogHelper.SetStartupLocation(this, owner);

            TitleBlock.Text = title;
            DescriptionBlock.Text = description;
            txtInput.Text = defaultValue;

            // Stored in the static field, so it always reflects the dialog built last.
            _messageBoxButton = buttons;

            _validationRule = validationRule;
            ValidationHelpText.Text = validationHelpText;
            txtInput.CueBanner = cueBanner;

            // Places the caret after the default value, e.g. a default of "abc" leaves it at index
            // 3.
            txtInput.CaretIndex = txtInput.Text.Length;

            _replaceFunc = replaceFunc;

            // Collapsing the block removes the space it would otherwise reserve.
            if (string.IsNullOrEmpty(description))
            {
                DescriptionBlock.Visibility = Visibility.Collapsed;
            }

            switch (buttons)
            {
                // With OK only, Cancel is hidden, and TxtInput_KeyUp also ignores Escape because
                // it checks for OKCancel.
                case MessageBoxButton.OK:
                    ButtonOk.IsDefault = true;
                    ButtonCancel.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                default:
                    ButtonOk.IsDefault = true;

                    break;
            }
        }

        /// <summary>
        /// True while the box has focus; it suppresses the error border and help text so no error
        /// appears while the user is still typing.
        /// </summary>
        private bool _isPristine = true;

        public InputDialog()
        {
            InitializeComponent();

            // Captured before any ValidateInput call can overwrite the brush.
            _validationBorderBrush = ValidationBorder.BorderBrush;

            // Focus is requested before the focus handlers are attached.
            this.txtInput.Focus();

            this.txtInput.GotKeyboardFocus += TxtInput_GotKeyboardFocus;
            this.txtInput.LostKeyboardFocus += TxtInput_LostKeyboardFocus;
        }

        private void TxtInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the field marks it as touched, so an invalid value now shows its error.
            _isPristine = false;
            ValidateInput(txtInput.Text);
        }

        private void TxtInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Regaining focus hides the error again until the field loses focus once more.
            _isPristine = true;
            ValidateInput(txtInput.Text);
        }

        /// <summary>
        /// Uses custom button labels with the OKCancel layout and blocks until the dialog closes. A
        /// null owner falls back to the application's main window.
        /// </summary>
        public static string ShowDialog(DependencyObject owner, string title, string description, string buttonOkText, string buttonCancelText, ValidationRule validationRule = null, string validationHelpText = "", string defaultValue = "", string cueBanner = "", Func<string, string> replaceFunc = null)
        {
            _returnValue = null;

            _inputDialog = new InputDialog(owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow, title, description, buttonOkText, buttonCancelText, validationRule, validationHelpText, defaultValue, cueBanner, replaceFunc);
            _inputDialog.ShowDialog();

            return _returnValue;
        }

        /// <summary>
        /// Same flow, but with a selectable button layout and the XAML button labels.
        /// </summary>
        public static string ShowDialog(DependencyObject owner, string title, string description = "", ValidationRule validationRule = null, string validationHelpText = "", string defaultValue = "", string cueBanner = "", Func<string, string> replaceFunc = null, MessageBoxButton buttons = MessageBoxButton.OKCancel)
        {
            _returnValue = null;

            _inputDialog = new InputDialog(owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow, title, description, validationRule, validationHelpText, defaultValue, cueBanner, replaceFunc, buttons);
            _inputDialog.ShowDialog();

            return _returnValue;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only OK stores the text; Cancel leaves _returnValue at the null that ShowDialog set.
            if (sender == ButtonOk)
            {
                _returnValue = txtInput.Text;
            }

            // Covers an instance shown without the static ShowDialog, where the static reference
            // is null.
            if (_inputDialog == null)
            {
                _inputDialog = this;
            }

            _inputDialog.Close();
            // Cleared so that a later click cannot close a window that is already closed.
            _inputDialog = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void TxtInput_KeyUp(object sender, KeyEventArgs e)
        {
            if (_replaceFunc != null)
            {
                //attempt to preserve caret position
                int caretIndexBeforeAdded = txtInput.SelectionStart;
                //replace regex is adding the text at the end of.
                bool isCaretIndexAtTheEnd = caretIndexBeforeAdded == txtInput.Text.Length;
                // The replace function receives and returns the full text, not just the key that
                // was typed.
                txtInput.Text = _replaceFunc.Invoke(txtInput.Text);
                // If the caret was at the end, it follows the new end; otherwise it keeps its old
                // index, e.g. caret 2 in "abcd" stays at 2.
                txtInput.SelectionStart = isCaretIndexAtTheEnd ? txtInput.Text.Length : caretIndexBeforeAdded;
            }
            //moved out here as the ValidateInput method may change the border brush
            bool isValid = ValidateInput(txtInput.Text);

            // Enter accepts valid input; invalid input cancels only in the OKCancel layout, and
            // with OK alone nothing happens.
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if (isValid)
                {
                    Button_Click(ButtonOk, new RoutedEventArgs());
                }
                else if (_messageBoxButton == MessageBoxButton.OKCancel)
                {
                    Button_Click(ButtonCancel, new RoutedEventArgs());
                }
            }

            // Escape cancels only when a Cancel button exists.
            if (e.Key == Key.Escape && _messageBoxButton == MessageBoxButton.OKCancel)
            {
                Button_Click(ButtonCancel, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Without a rule, empty text is invalid; with a rule, only the rule decides, so it may
        /// accept empty text. Updates the styling and the OK button and returns the result.
        /// </summary>
        private bool ValidateInput(string input)
        {
            bool isValid = !string.IsNullOrEmpty(input);
            if (_validationRule != null)
            {
                // Passes a null culture to the rule.
                isValid = _validationRule.Validate(input, null).IsValid;
                InputValid = isValid;
            }

            // Error styling appears only when the input is invalid and not pristine, that is,
            // after focus has left the box.
            ValidationBorder.BorderBrush = isValid || _isPristine ? Brushes.Transparent : _validationBorderBrush;
            ValidationHelpText.Visibility = isValid || _isPristine ? Visibility.Hidden : Visibility.Visible;

            // Ignores pristine, so an empty field with no rule disables OK from the start.
            ButtonOk.IsEnabled = isValid;

            return isValid;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the initial OK state before the user types anything.
            ValidateInput(txtInput.Text);
        }

        private void txtInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateInput(txtInput.Text);
        }
    }
}
