/*
 * Text-box view bound to an InputField data context. When the context changes, it copies the
 * field's settings into the box. Every text change and key release is written back to Value. It
 * listens to the field's PropertyChanged to restyle errors or to take focus. Enter confirms a
 * valid single-line field, and Escape cancels through Confirm(false).
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using OffShoot.Controls;

namespace OffShoot.Dialogs
{
    /// <summary>
    /// Interaction logic for InputFieldControl.xaml
    /// </summary>
    public partial class InputFieldControl : UserControl
    {
        public InputFieldControl()
        {
            InitializeComponent();

            // Keeps the XAML error brush for later and hides the border until validation and focus
            // say otherwise.
            _validationBorderBrush = ValidationBorder.BorderBrush;
            ValidationBorder.BorderBrush = Brushes.Transparent;

            this.DataContextChanged += InputField_DataContextChanged;

            this.txtInput.GotKeyboardFocus += TxtInput_GotKeyboardFocus;
            this.txtInput.LostKeyboardFocus += TxtInput_LostKeyboardFocus;
        }

        /// <summary>
        /// True while the box has focus; errors show only once it is false.
        /// </summary>
        private bool _isPristine = true;
        private Brush _validationBorderBrush;

        private void TxtInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _isPristine = false;

            // Expects DataContext to be an InputField; the help text also stays hidden when no
            // help text was given.
            ValidationBorder.BorderBrush = (DataContext as InputField).InputValid || _isPristine ? Brushes.Transparent : _validationBorderBrush;
            ValidationHelpText.Visibility = (DataContext as InputField).InputValid || _isPristine || string.IsNullOrEmpty(ValidationHelpText.Text) ? Visibility.Hidden : Visibility.Visible;
        }

        private void TxtInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _isPristine = true;

            // Regaining focus hides the error again, whatever the current validity.
            ValidationBorder.BorderBrush = (DataContext as InputField).InputValid || _isPristine ? Brushes.Transparent : _validationBorderBrush;
            ValidationHelpText.Visibility = (DataContext as InputField).InputValid || _isPristine || string.IsNullOrEmpty(ValidationHelpText.Text) ? Visibility.Hidden : Visibility.Visible;
        }

        private void InputField_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is InputField)
            {
                InputField inputField = DataContext as InputField;
                inputField.PropertyChanged += InputDetails_PropertyChanged;

                // Assigning Value runs validation, so InputValid is current before the box is
                // filled.
                inputField.Value = inputField.DefaultValue;

                txtInput.CueBanner = inputField.CueBanner;
                // Setting Text raises TextChanged, which writes the same text back into Value.
                txtInput.Text = inputField.DefaultValue;
                ValidationHelpText.Text = inputField.ValidationHelpText;

                txtInput.CaretIndex = txtInput.Text.Length;

                // Equal minimum and maximum fix the box's height at NumberOfLines rows.
                txtInput.MinLines = inputField.NumberOfLines;
                txtInput.MaxLines = inputField.NumberOfLines;
                // Only multi-line boxes accept Return as a newline.
                if (inputField.NumberOfLines > 1)
                {
                    txtInput.AcceptsReturn = true;
                }
            }
        }

        private void InputDetails_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "InputValid")
            {
                // Validity can change while the box is focused; the error still stays hidden until
                // the box is no longer pristine.
                ValidationBorder.BorderBrush = (sender as InputField).InputValid || _isPristine ? Brushes.Transparent : _validationBorderBrush;
                ValidationHelpText.Visibility = (sender as InputField).InputValid || _isPristine || string.IsNullOrEmpty(ValidationHelpText.Text) ? Visibility.Hidden : Visibility.Visible;
            }

            if( e.PropertyName == "Focus" )
            {
                // Handles a focus request raised by InputField.Focus.
                Keyboard.Focus(txtInput);
            }
        }

        private void TxtInput_KeyUp( object sender, KeyEventArgs e )
        {
            (DataContext as InputField).Value = txtInput.Text;
            // Enter confirms only valid single-line fields; in multi-line boxes Return simply adds
            // a line.
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if ((DataContext as InputField).NumberOfLines == 1 && (DataContext as InputField).InputValid)
                {
                    (DataContext as InputField).Confirm( true );
                }
            }
            else if(e.Key == Key.Escape)
            {
                (DataContext as InputField).Confirm(false);
            }

            // Leaves the event unhandled so it keeps routing to parent elements.
            e.Handled = false;
        }

        private void txtInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as InputField).Value = txtInput.Text;
        }
    }
}
