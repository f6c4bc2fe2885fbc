/*
 * Shows an enum value as the text returned by the GetEnumDescription extension. A boxed value that
 * is not an Enum fails the cast, and converting back always yields an empty string.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using FenleNex.Win.SharedDependencies.Utilities.Enums;

namespace OffShoot.Converters
{
	public class EnumDescriptionConverter : MarkupExtension, IValueConverter
	{
		public Object VisibleValue
		{
			get;
			set;
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return ((Enum)value).GetEnumDescription();
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return string.Empty;
		}

		public override Object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}
}
