using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OffShoot.Dialogs
{
    /// <summary>
    /// Class that represents the information needed to create a checkbox that is user configurable
    /// </summary>
    public class InputCheckbox : INotifyPropertyChanged
    {
        #region Private Variables
        /// <summary>
        /// Both fields start at their defaults (null and false), so the constructor raises events
        /// only for values that differ from those.
        /// </summary>
        private string _header;
        private bool _value;
        #endregion  //Private Variables
        #region Public Variables
        /// <summary>
        /// The string that is displayed beside the checkbox
        /// </summary>
        public string Header 
        {
            get => _header;
            set
            {
                // Events fire only on a real change, so bindings that write back the same value do
                // not loop.
                if (value != _header)
                {
                    _header = value;
                    NotifyPropertyChanged();
                }
            }
        } 

        /// <summary>
        /// The boolean value that represents whether the checkbox is enabled or disabled
        /// </summary>
        public bool Value
        {
            get => _value;
            set
            {
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged();
                }
            }
        }
        #endregion  //Public Variables
        #region Constructors
        /// <param name="header">The header that is displayed beside the checkbox</param>
        /// <param name="defaultValue">The default checked value of the checkbox</param>
        public InputCheckbox(string header, bool defaultValue)
        {
            // Assigned through the setters, but no handler can be attached yet, so these raise
            // nothing observable.
            Header = header;
            Value = defaultValue;
        }
        #endregion  //Constructors
        #region Event Handlers
        public event PropertyChangedEventHandler? PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion  //Event Handlers
    }
}
