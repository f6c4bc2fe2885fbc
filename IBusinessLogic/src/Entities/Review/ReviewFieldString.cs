/*
 * A free text review field: the text is both its value and its output, it stays pristine while it
 * equals DefaultValue, and ResetValue restores that default.
 */
using System;

namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// A free text field.
    /// </summary>
    public class ReviewFieldString : ReviewFieldBase
    {
        private string _value;
        public string Value
        {
            get => _value;
            set { _value = value; NotifyPropertyChanged(); }
        }

        public string DefaultValue { get; set; }

        public override bool IsPristine => Value == DefaultValue;

        public override string ValueToString(string format = null)
        {
            return Value;
        }

        public override void SetValue(object value)
        {
            // Null stays null; any other object is stored as its ToString text.
            Value = value?.ToString();
        }

        public override void ResetValue()
        {
            Value = DefaultValue;
        }
    }
}
