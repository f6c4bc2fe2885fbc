using System.Collections.Generic;
using System.Linq;

namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// A choice among options; Options maps each option's name (the key shown) to its value.
    /// </summary>
    public class ReviewFieldSelection : ReviewFieldString
    {
        public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The option whose value is the field's value; setting it takes that option's value.
        /// </summary>
        public string SelectedKey
        {
            get => Options?.FirstOrDefault(option => option.Value == Value).Key;
            set
            {
                if (value != null && Options != null && Options.TryGetValue(value, out var optionValue))
                {
                    Value = optionValue;
                }
                NotifyPropertyChanged();
            }
        }
    }
}
