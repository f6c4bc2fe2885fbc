using System;
using System.Globalization;
using System.Windows.Data;

namespace OffShoot.Converters
{
	/// <summary>
	/// Shortens a text longer than the cutoff length (the parameter, in characters) to that length, ending in
	/// "...". Other values pass through unchanged.
	/// </summary>
	public class EllipsisConverter : IValueConverter
	{
		private const string ELLIPSIS = "...";

		public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
		{
			if (value is string text && parameter is int cutoffLength && cutoffLength > ELLIPSIS.Length && text.Length > cutoffLength)
			{
				return text.Substring(0, cutoffLength - ELLIPSIS.Length) + ELLIPSIS;
			}

			return value;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
		{
			throw new System.Exception("Not implemented");
		}
	}
}
