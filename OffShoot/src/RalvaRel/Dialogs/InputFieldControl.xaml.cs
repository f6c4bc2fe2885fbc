/*
 * Shows an InputField as a text box with a validation border and help text, keeping the two in
 * step. When its DataContext becomes an InputField, it copies that field's settings into the text
 * box and subscribes to its notifications. Typing pushes text into InputField.Value; Enter
 * confirms a valid single-line field, and Escape cancels. Validation feedback is hidden while the
 * box has keyboard focus and appears only after focus leaves with an invalid value, which
 * m_IsPristine tracks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalvaRel.Dialogs
{
    /// <summary>
    /// Interaction logic for InputFieldControl.xaml
    /// </summary>
    public partial class InputFieldControl : UserControl
    {
        #region Member fields

        /// <summary>
        /// True before the first focus and while the box has focus. It suppresses the validation
        /// border and help text so errors do not show while the user is typing.
        /// </summary>
        private bool m_IsPristine = true;

        private System.Windows.Media.Brush m_ValidationBorderBrush;

        #endregion

        #region Constructors

        public InputFieldControl()
        {
            InitializeComponent();

            // The brush defined in XAML is kept as the error brush and the border starts
            // transparent, so only the handlers below decide when the border shows.
            m_ValidationBorderBrush = ValidationBorder.BorderBrush;
            ValidationBorder.BorderBrush = System.Windows.Media.Brushes.Transparent;

            this.DataContextChanged += InputField_DataContextChanged;
            txtInput.GotKeyboardFocus += TxtInput_GotKeyboardFocus;
            txtInput.LostKeyboardFocus += TxtInput_LostKeyboardFocus;
        }
        #endregion

        #region Methods

        #region Event handlers

        private void TxtInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            m_IsPristine = false;
            // m_IsPristine was just set to false, so here the border and help text follow
            // InputValid alone. The help text also stays hidden when it is empty.
            ValidationBorder.BorderBrush = (this.DataContext as InputField).InputValid || m_IsPristine ? System.Windows.Media.Brushes.Transparent : m_ValidationBorderBrush;
            ValidationHelpText.Visibility = (this.DataContext as InputField).InputValid || m_IsPristine || String.IsNullOrEmpty(ValidationHelpText.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void TxtInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // With m_IsPristine true, both the border and the help text are always hidden on
            // gaining focus.
            m_IsPristine = true;
            ValidationBorder.BorderBrush = (this.DataContext as InputField).InputValid || m_IsPristine ? System.Windows.Media.Brushes.Transparent : m_ValidationBorderBrush;
            ValidationHelpText.Visibility = (this.DataContext as InputField).InputValid || m_IsPristine || String.IsNullOrEmpty(ValidationHelpText.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void InputField_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is InputField inputField)
            {
                inputField.PropertyChanged += InputDetails_PropertyChanged;
                // Assigning DefaultValue through Value runs validation at once, so InputValid is
                // correct before the user types anything.
                inputField.Value = inputField.DefaultValue;
                txtInput.CueBanner = inputField.CueBanner;
                txtInput.Text = inputField.DefaultValue;
                ValidationHelpText.Text = inputField.ValidationHelpText;
                // Places the caret after the default text.
                txtInput.CaretIndex = txtInput.Text.Length;
                // Equal minimum and maximum fix the box height at exactly NumberOfLines lines.
                // Multi-line boxes accept Return as a newline, which is why Enter confirms only
                // single-line fields in TxtInput_KeyUp.
                txtInput.MinLines = inputField.NumberOfLines;
                txtInput.MaxLines = inputField.NumberOfLines;
                if (inputField.NumberOfLines > 1)
                {
                    txtInput.AcceptsReturn = true;
                }
            }
        }

        private void InputDetails_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "InputValid")
            {
                ValidationBorder.BorderBrush = (sender as InputField).InputValid || m_IsPristine ? System.Windows.Media.Brushes.Transparent : m_ValidationBorderBrush;
                ValidationHelpText.Visibility = (sender as InputField).InputValid || m_IsPristine || String.IsNullOrEmpty(ValidationHelpText.Text) ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (e.PropertyName == "Focus")
            {
                Keyboard.Focus(txtInput);
            }
        }

        /// <summary>
        /// Copies the text into Value before checking keys, so InputValid reflects the latest text
        /// when Enter decides whether to confirm. Handled stays false so the key event keeps
        /// routing.
        /// </summary>
        private void TxtInput_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            (this.DataContext as InputField).Value = txtInput.Text;

            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                if ((this.DataContext as InputField).NumberOfLines == 1)
                {
                    if ((this.DataContext as InputField).InputValid)
                    {
                        (this.DataContext as InputField).Confirm(true);
                    }
                }
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                (this.DataContext as InputField).Confirm(false);
            }

            e.Handled = false;
        }

        #endregion

        private void txtInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            (this.DataContext as InputField).Value = txtInput.Text;
        }

        #endregion
    }
}
