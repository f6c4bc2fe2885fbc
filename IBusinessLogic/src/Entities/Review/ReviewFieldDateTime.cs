/*
 * A nullable date and time review field: null means not filled in, so it stays pristine until set
 * and ResetValue clears it. ValueToString gives either a fixed layout chosen by the enabled parts
 * or the single piece that a date or time pattern variable asks for.
 */
using System;
using OffShootSettings;

namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// A date, a time or both. Its value fills the date and time variables of the patterns:
    /// ValueToString takes the variable as format (e.g. "{YYYY}" gives the year).
    /// </summary>
    public class ReviewFieldDateTime : ReviewFieldBase
    {
        private DateTime? _value;
        public DateTime? Value
        {
            get => _value;
            set { _value = value; NotifyPropertyChanged(); }
        }

        public bool DateEnabled { get; set; }

        public bool TimeEnabled { get; set; }

        public override bool IsPristine => Value == null;

        public override string ValueToString(string format = null)
        {
            if (Value == null)
            {
                return null;
            }

            var settings = SettingProvider.Instance;
            var value = Value.Value;
            if (format == null)
            {
                // With no format, the enabled parts pick the layout: both give date and time, time
                // only gives HH:mm:ss, and date only or neither falls back to yyyy-MM-dd.
                return value.ToString(DateEnabled && TimeEnabled ? "yyyy-MM-dd HH:mm:ss" : TimeEnabled ? "HH:mm:ss" : "yyyy-MM-dd");
            }

            if (format == settings.VAR_YEAR4) return value.ToString("yyyy");
            if (format == settings.VAR_YEAR2) return value.ToString("yy");
            if (format == settings.VAR_MONTH) return value.ToString("MM");
            if (format == settings.VAR_DAY) return value.ToString("dd");
            if (format == settings.VAR_HOUR) return value.ToString("HH");
            if (format == settings.VAR_MINUTE) return value.ToString("mm");
            if (format == settings.VAR_SECOND) return value.ToString("ss");
            if (format == settings.VAR_DATE) return value.ToString("yyyy-MM-dd");

            // A format that matches no variable goes straight to DateTime.ToString as a custom
            // format string.
            return value.ToString(format);
        }

        public override void SetValue(object value)
        {
            Value = value == null ? null : Convert.ToDateTime(value);
        }

        public override void ResetValue()
        {
            Value = null;
        }
    }
}
