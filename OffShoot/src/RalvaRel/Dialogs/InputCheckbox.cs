/*
 * Bindable label-and-boolean pair for a dialog checkbox. Header and Value each raise
 * PropertyChanged only when the new value differs from the stored one, so setting the same state
 * again sends no notification.
 */
using System;

namespace RalvaRel.Dialogs

{
    public class InputCheckbox : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        private String m_Header;
        public string Header
        {
            get
            {
                return m_Header;
            }
            set
            {
                if (value != m_Header)
                {
                    m_Header = value;
                    NotifyPropertyChanged("Header");
                }
            }
        }

        private bool m_Value;
        public bool Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                if (value != m_Value)
                {
                    m_Value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// The constructor assigns through the setters. A false default matches the field's initial
        /// value and raises nothing, and no handler can be attached yet anyway.
        /// </summary>
        public InputCheckbox(String header, bool defaultValue)
        {
            Header = header;
            Value = defaultValue;
        }
    }
}
