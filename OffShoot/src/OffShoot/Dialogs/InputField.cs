/*
 * Holds one text field's value, settings and validity, and revalidates on every Value assignment.
 * It raises PropertyChanged for Value and InputValid, and also for a "Focus" name that a view
 * treats as a focus request. Confirm raises Confirmed with true to accept or false to cancel.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;


namespace OffShoot.Dialogs
{
    public class InputField : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by Confirm; the bool is true for accept and false for cancel.
        /// </summary>
        public event EventHandler<bool> Confirmed;

        private string _value;
        public string Value
        {
            get => _value;
            set
            {
                // Validation runs before the Value notification, so listeners already see the
                // updated InputValid.
                _value = value;
                ValidateInput();
                this.NotifyPropertyChanged("Value");
            }
        }

        private bool _inputValid;
        public bool InputValid
        {
            get => this._inputValid;
            set
            {
                // Notifies only on a real change, so repeated validations with the same outcome
                // raise nothing.
                if (value != this._inputValid)
                {
                    this._inputValid = value;
                    NotifyPropertyChanged("InputValid");
                }
            }
        }

        /// <summary>
        /// Rows for the text box; more than one makes it multi-line, and InputFieldControl then no
        /// longer confirms on Enter.
        /// </summary>
        public int NumberOfLines;

        public bool Mandatory;
        public string CueBanner;
        public string DefaultValue;

        public ValidationRule ValidationRule;
        public string ValidationHelpText;

        public InputField(int numberOfLines, string cueBanner, string defaultValue, ValidationRule validationRule, string validationHelpText, bool mandatory)
        {
            NumberOfLines = numberOfLines;
            CueBanner = cueBanner;
            DefaultValue = defaultValue;
            ValidationRule = validationRule;
            ValidationHelpText = validationHelpText;
            Mandatory = mandatory;
        }

        private void ValidateInput()
        {
            // Without a rule, empty text is valid only for non-mandatory fields; when a rule is
            // set it replaces this test, and Mandatory is ignored.
            bool isValid = !string.IsNullOrEmpty(_value) || !Mandatory;
            if (ValidationRule != null)
            {
                isValid = ValidationRule.Validate(_value, null).IsValid;
            }

            InputValid = isValid;
        }

        public void Confirm( bool confirmed )
        {
            Confirmed?.Invoke( this, confirmed );
        }

        /// <summary>
        /// Changes no state; InputFieldControl reacts to the "Focus" name by moving keyboard focus
        /// to its text box.
        /// </summary>
        public void Focus()
        {
            NotifyPropertyChanged("Focus");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ));
        }
    }
}
