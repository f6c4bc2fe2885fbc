/*
 * Splits a DateTime into zero-padded text parts for separate fields and rebuilds the DateTime when
 * one part is edited. Convert caches the last date it received in _dateTime, and ConvertBack
 * changes one component of that cached value. The edited part is therefore combined with the other
 * parts from the most recent Convert, and one instance shared by several bindings shares the
 * cache.
 */
using System;
using System.Windows.Data;

namespace OffShoot.Converters
{
	public class DateTimeConverter : IValueConverter
	{
		/// <summary>
		/// Starts as the current time, so a ConvertBack that runs before any Convert still has a
		/// date to edit.
		/// </summary>
		private DateTime _dateTime = DateTime.Now;

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			if (!(value is DateTime dateTime))
				return null;

			_dateTime = dateTime;
			if (parameter is string param)
			{
				switch (param)
				{
					case "month": return _dateTime.Month.ToString("D2");
					case "day": return _dateTime.Day.ToString("D2");
					// D4 pads the year to four digits, while the other parts use D2; for example,
					// hour 7 becomes "07".
					case "year": return _dateTime.Year.ToString("D4");
					case "hour": return _dateTime.Hour.ToString("D2");
					case "minutes": return _dateTime.Minute.ToString("D2");
					case "seconds": return _dateTime.Second.ToString("D2");
				}
			}

			return value;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			// An out-of-range part, such as day 31 after the month is set to 2, or an unparsable
			// number throws inside the try, and the previous cached date is returned unchanged.
			try
			{
				switch (parameter as string)
				{
					case "year":
						_dateTime = new DateTime(System.Convert.ToInt32(value), _dateTime.Month, _dateTime.Day,
												_dateTime.Hour, _dateTime.Minute, _dateTime.Second, _dateTime.Millisecond);
						break;
					case "month":
						_dateTime = new DateTime(_dateTime.Year, System.Convert.ToInt32(value), _dateTime.Day,
												_dateTime.Hour, _dateTime.Minute, _dateTime.Second, _dateTime.Millisecond);
						break;
					case "day":
						_dateTime = new DateTime(_dateTime.Year, _dateTime.Month, System.Convert.ToInt32(value),
												_dateTime.Hour, _dateTime.Minute, _dateTime.Second, _dateTime.Millisecond);
						break;
					case "hour":
						_dateTime = new DateTime(_dateTime.Year, _dateTime.Month, _dateTime.Day,
												System.Convert.ToInt32(value) , _dateTime.Minute, _dateTime.Second, _dateTime.Millisecond);
						break;
					case "minutes":
						_dateTime = new DateTime(_dateTime.Year, _dateTime.Month, _dateTime.Day,
									_dateTime.Hour, System.Convert.ToInt32(value), _dateTime.Second, _dateTime.Millisecond);
						break;
					case "seconds":
						_dateTime = new DateTime(_dateTime.Year, _dateTime.Month, _dateTime.Day,
									_dateTime.Hour, _dateTime.Minute, System.Convert.ToInt32(value), _dateTime.Millisecond);
						break;
					default:
						// Any other parameter, or none, takes the date part from the parsed text
						// and keeps the cached time of day.
						if (DateTime.TryParse(value.ToString(), out var result))
						{
							_dateTime = new DateTime(result.Year, result.Month, result.Day,
													_dateTime.Hour, _dateTime.Minute, _dateTime.Second, _dateTime.Millisecond);
						}
						break;
				}
			}
			catch
			{
			}

			return _dateTime;
		}
	}
}
