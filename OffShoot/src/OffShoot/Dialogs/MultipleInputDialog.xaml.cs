/*
 * Modal dialog that collects several text fields and checkboxes, which are added fluently with
 * AddInput and AddCheckbox before ShowDialog is called. ShowDialog subscribes to each field's
 * PropertyChanged and Confirmed events, shows the window modally, then unsubscribes. It returns
 * one string per text field followed by each checkbox value, or null unless OK was pressed. OK is
 * enabled only while every field is valid. Confirming a field either accepts the dialog or moves
 * focus to the first invalid field.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OffShoot.Dialogs
{
    public partial class MultipleInputDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null unless OK is pressed, and that null is what ShowDialog returns on cancel or
        /// close.
        /// </summary>
        private List<string> _returnValues;
        private List<InputField> _inputDetails;
        private List<InputCheckbox> _checkBoxes;

        public MultipleInputDialog()
        {
            InitializeComponent();

            _inputDetails = new List<InputField>();
            _checkBoxes = new List<InputCheckbox>();
            // Plain lists raise no collection notifications, so inputs and checkboxes must be
            // added before the window is shown.
            this.InputFieldsControl.ItemsSource = _inputDetails;
            this.InputCheckboxesControl.ItemsSource = _checkBoxes;

            this.PreviewKeyDown += MultipleInputDialog_PreviewKeyDown;
        }

        private void MultipleInputDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With a multi-line field, Return key-downs pass through so they can insert newlines;
            // otherwise Return and Escape key-downs are marked handled, and the fields' KeyUp
            // handlers do the confirming or cancelling.
            if( _inputDetails.Any(input => input.NumberOfLines > 1) )
            {
                e.Handled = e.Key == Key.Escape;
            }
            else
            {
                e.Handled = e.Key == Key.Return || e.Key == Key.Return || e.Key == Key.Escape;
            }
        }

        bool _inputValid;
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

        /// <summary>
        /// Uses the localized OK and Cancel labels with the chosen layout.
        /// </summary>
        public List<string> ShowDialog(DependencyObject owner, string title, string description, MessageBoxButton buttons = MessageBoxButton.OKCancel)
        {
            Window ownerWindow = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;

            return ShowDialog(ownerWindow, title, description, buttons, Localization.Localized.AlertOk, Localization.Localized.AlertCancel);
        }

        /// <summary>
        /// Uses custom labels and always the OKCancel layout.
        /// </summary>
        public List<string> ShowDialog(DependencyObject owner, string title, string description, string buttonOkText, string buttonCancelText)
        {
            Window ownerWindow = owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow;

            return ShowDialog(ownerWindow, title, description, MessageBoxButton.OKCancel, buttonOkText, buttonCancelText);
        }

        private List<string> ShowDialog(Window owner, string title, string description, MessageBoxButton buttons, string buttonOkText, string buttonCancelText)
        {
            ButtonOk.Content = buttonOkText;
            ButtonCancel.Content = buttonCancelText;

            DialogHelper.SetStartupLocation(this, owner);

            TitleBlock.Text = title;
            DescriptionBlock.Text = description;

            if (string.IsNullOrEmpty(description))
            {
                DescriptionBlock.Visibility = Visibility.Collapsed;
            }

            switch (buttons)
            {
                case MessageBoxButton.OK:
                    ButtonOk.IsDefault = true;
                    ButtonCancel.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                default:
                    ButtonOk.IsDefault = true;

                    break;
            }

            // Reset so that closing without OK returns null.
            _returnValues = null;

            // The subscriptions last only while the modal window is open.
            _inputDetails.ForEach(inputField =>
            {
                inputField.PropertyChanged += InputField_PropertyChanged;
                inputField.Confirmed += InputField_Confirmed;
            });
            // Blocks until Button_Click or the window frame closes the dialog.
            this.ShowDialog();
            _inputDetails.ForEach(inputField =>
            {
                inputField.PropertyChanged -= InputField_PropertyChanged;
                inputField.Confirmed -= InputField_Confirmed;
            });

            _inputDetails.Clear();
            // Nulled after use, so each instance serves a single ShowDialog call.
            _inputDetails = null;
            return _returnValues;
        }

        private void InputField_Confirmed(object sender, bool e)
        {
            // enter or escape
            if( e )
            {
                // e.g. with three fields where only the second is invalid, Enter in the first
                // moves focus to the second instead of accepting.
                if ( _inputDetails.All( inputField => inputField.InputValid ) )
                {
                    this.Button_Click(this.ButtonOk, new RoutedEventArgs());
                }
                else
                {
                    // move focus to next invalid control
                    _inputDetails.First(inputField => !inputField.InputValid ).Focus();
                }
            }
            else
            {
                this.Button_Click(this.ButtonCancel, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Returns this so calls can be chained; numberOfLines above 1 gives a multi-line box.
        /// </summary>
        public MultipleInputDialog AddInput(int numberOfLines, string cueBanner = "", string defaultValue = "", ValidationRule validationRule = null, string validationHelpText = "", bool mandatory = true)
        {
            _inputDetails.Add(new InputField(numberOfLines, cueBanner, defaultValue, validationRule, validationHelpText, mandatory));
			return this;
        }

        /// <summary>
        /// The kind of field AddInput(InputType, …) adds: a TEXTBOX is a single-line input field.
        /// </summary>
        public enum InputType
        {
            TEXTBOX
        }

        public MultipleInputDialog AddInput(InputType inputType, string cueBanner = "", string defaultValue = "", ValidationRule validationRule = null, string validationHelpText = "", bool mandatory = true)
        {
            return AddInput(1, cueBanner, defaultValue, validationRule, validationHelpText, mandatory);
        }

		/// <summary>
		/// Checkbox values are returned after all text values.
		/// </summary>
		public MultipleInputDialog AddCheckbox(string header, bool defaultValue = false)
		{
			_checkBoxes.Add(new InputCheckbox(header, defaultValue));
			return this;
		}

		private void InputField_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Recomputed on every field notification (Value, InputValid or Focus) and mirrored
            // into both OK and InputValid.
            ButtonOk.IsEnabled = this.InputValid = _inputDetails.All(inputField => inputField.InputValid);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == ButtonOk)
            {
                // Text values come in AddInput order, followed by each checkbox as bool.ToString,
                // i.e. "True" or "False".
                _returnValues = _inputDetails.Select(input => input.Value).ToList();
				_checkBoxes.ForEach(cb => _returnValues.Add(cb.Value.ToString()));
			}

            this.Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focuses the first field without a default value; if every field has one, no focus
            // request is made.
            InputField firstEmptyInputField = _inputDetails.FirstOrDefault(field => string.IsNullOrEmpty(field.DefaultValue));
            if (firstEmptyInputField != null)
            {
                firstEmptyInputField.Focus();
            }
        }
    }
}
