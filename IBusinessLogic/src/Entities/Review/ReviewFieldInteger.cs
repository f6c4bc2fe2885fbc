using System;

namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// A number kept as text, so its leading zeros (its width) are kept: "007" counts on to "008".
    /// An auto-incrementing field counts on after each use.
    /// </summary>
    public class ReviewFieldInteger : ReviewFieldString
    {
        public bool AutoIncrement { get; set; }

        /// <summary>
        /// Adds step to the value, keeping its width.
        /// </summary>
        public void Increment(int step)
        {
            var current = string.IsNullOrEmpty(Value) ? DefaultValue : Value;
            if (long.TryParse(current, out var number))
            {
                Value = (number + step).ToString("D" + current.Length);
            }
        }
    }
}
