/*
 * Holds the state behind one dialog text input: its line count, cue banner and default text, the
 * current value, and whether that value passes validation. Each assignment to Value runs
 * validation again and raises notifications, which InputFieldControl listens to. The control
 * reports Enter and Escape back through Confirm. Focus() asks the view to move keyboard focus by
 * raising a notification for the name "Focus", which is not a real property.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace RalvaRel.Dialogs
{
    public class InputField : System.ComponentModel.INotifyPropertyChanged
    {
        #region Events

        public event EventHandler<bool> Confirmed;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Member fields

        public int NumberOfLines;
        public bool Mandatory;
        public string CueBanner;
        public string DefaultValue;
        public ValidationRule ValidationRule;
        public string ValidationHelpText;

        private String m_Value;

        private bool m_InputValid;

        #endregion

        #region Properties

        public string Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                // Validation runs before the Value notification, and Value notifies on every
                // assignment, even when the text has not changed.
                m_Value = value;
                ValidateInput();
                NotifyPropertyChanged("Value");
            }
        }

        public bool InputValid
        {
            get
            {
                return m_InputValid;
            }
            set
            {
                if (value != m_InputValid)
                {
                    m_InputValid = value;
                    NotifyPropertyChanged("InputValid");
                }
            }
        }

        #endregion

        #region Constructors

        public InputField(int numberOfLines, string cueBanner, string defaultValue, ValidationRule validationRule, string validationHelpText, bool mandatory)
        {
            NumberOfLines = numberOfLines;
            CueBanner = cueBanner;
            DefaultValue = defaultValue;
            ValidationRule = validationRule;
            ValidationHelpText = validationHelpText;
            Mandatory = mandatory;
        }

        #endregion

        #region Methods

        private void ValidateInput()
        {
            // Without a rule, emptiness decides: a mandatory field with "" gives false, an
            // optional field with "" gives true, and any non-empty text gives true. A
            // ValidationRule, when set, replaces this result entirely, so a mandatory field whose
            // rule accepts empty text counts as valid.
            bool valid = !String.IsNullOrEmpty(m_Value) || !Mandatory;

            if (ValidationRule != null)
            {
                valid = ValidationRule.Validate(m_Value, null).IsValid;
            }

            InputValid = valid;
        }

        #region External controls

        public void Confirm(bool confirmed)
        {
            if (Confirmed != null)
            {
                Confirmed(this, confirmed);
            }
        }

        public void Focus()
        {
            NotifyPropertyChanged("Focus");
        }

        #endregion

        #endregion
    }
}
