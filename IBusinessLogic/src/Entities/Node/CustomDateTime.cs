/*
 * Stores a date and time as plain integer fields. It is built from a given DateTime or from the
 * application's current date shifted back by a configured offset. Single components or a
 * yyyy-MM-dd date can be formatted.
 */
using Newtonsoft.Json;
using System;

namespace IBusinessLogic.Entities.Node
{
    /// <summary>
    /// Does not use <see cref="DateTime"/> for JSON serialization, because no time zone information is needed
    /// </summary>
    public class CustomDateTime
    {
        public int Year { get; private set; }
        public int Month { get; private set; }
        public int Day { get; private set; }
        public int Hour { get; private set; }
        public int Minute { get; private set; }
        public int Second { get; private set; }
        public int Millisecond { get; private set; }

        public CustomDateTime()
        {
            // The current date and the "DateOffset" span both come from the shared settings
            // provider.
            DateTime currentDate = OffShootSettings.SettingProvider.Instance.CurrentDate;
            TimeSpan offset = OffShootSettings.SettingProvider.Instance.GetValue<TimeSpan>("DateOffset");
            // Time of day is read before any offset, so the offset moves only the date fields, and
            // Millisecond stays zero here.
            TimeSpan timeOfDay = currentDate.TimeOfDay;
            Hour = timeOfDay.Hours;
            Minute = timeOfDay.Minutes;
            Second = timeOfDay.Seconds;

            // Check if current day is today
            if (currentDate.Date != DateTime.Today)
            {
                // It's not today, so don't adjust date.
                Year = currentDate.Year;
                Month = currentDate.Month;
                Day = currentDate.Day;
            }
            else
            {
                // It is today, so adjust date by the configured offset
                currentDate = currentDate.Subtract(offset);
                // Example: today at 02:00 with a 06:00 offset becomes yesterday at 20:00, so the
                // date names yesterday while Hour stays 2.
                Year = currentDate.Year;
                Month = currentDate.Month;
                Day = currentDate.Day;

                if (timeOfDay < offset)
                {
                    // Only when the time of day is earlier than the offset, Millisecond is set to
                    // 24 instead of a millisecond count; "ff" then prints "24".
                    Millisecond = 24;
                }
            }
        }

        public CustomDateTime(DateTime dateTime)
        {
            Year = dateTime.Year;
            Month = dateTime.Month;
            Day = dateTime.Day;
            Hour = dateTime.Hour;
            Minute = dateTime.Minute;
            Second = dateTime.Second;
            Millisecond = dateTime.Millisecond;
        }

        /// <summary>
        /// Only the listed tokens are recognised; any other format, including null, gives the
        /// yyyy-MM-dd date.
        /// </summary>
        public string ToString(string? format = null)
        {
            switch (format)
            {
                case "yyyy":
                    return Year.ToString("D4");
                case "yy":
                    // Year modulo 100, so 2024 gives "24" and 2005 gives "05".
                    return (Year % 100).ToString("D2");
                case "MM":
                    return Month.ToString("D2");
                case "dd":
                    return Day.ToString("D2");
                case "HH":
                    return Hour.ToString("D2");
                case "mm":
                    return Minute.ToString("D2");
                case "ss":
                    return Second.ToString("D2");
                case "ff":
                    // D2 only pads, so 7 gives "07" but 450 gives "450".
                    return Millisecond.ToString("D2");
                default:
                    return $"{Year:D4}-{Month:D2}-{Day:D2}";
            }
        }
    }
}
