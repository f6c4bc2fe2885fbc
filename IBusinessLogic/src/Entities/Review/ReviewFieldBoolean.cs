/*
 * A yes or no review field whose value is written as lowercase "true" or "false"; it stays
 * pristine while it equals DefaultValue, and ResetValue goes back to that default.
 */
namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// A yes or no field.
    /// </summary>
    public class ReviewFieldBoolean : ReviewFieldBase
    {
        private bool _value;
        public bool Value
        {
            get => _value;
            set { _value = value; NotifyPropertyChanged(); }
        }

        public bool DefaultValue { get; set; }

        public override bool IsPristine => Value == DefaultValue;

        public override string ValueToString(string format = null)
        {
            return Value.ToString().ToLowerInvariant();
        }

        public override void SetValue(object value)
        {
            // Convert.ToBoolean parses "true" or "false" text, treats any nonzero number as true,
            // and turns null into false.
            Value = System.Convert.ToBoolean(value);
        }

        public override void ResetValue()
        {
            Value = DefaultValue;
        }
    }
}
