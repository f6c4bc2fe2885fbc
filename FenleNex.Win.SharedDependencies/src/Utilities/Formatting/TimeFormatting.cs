using System;

namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class TimeFormatting
    {
        /// <summary>
        /// A duration as hours, minutes and seconds, e.g. "01:02:03"; days are counted in the hours.
        /// </summary>
        public static string ToFormattedString(this TimeSpan timeSpan)
        {
            return $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
        }
    }
}
