/*
 * Maps a boolean to one of two brushes; because ProvideValue returns the converter itself, it can
 * be declared inline in XAML.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace OffShoot.Converters
{
	public class BooleanToBrushConverter : MarkupExtension, IValueConverter
	{
		public Brush BrushOnTrue
		{
			get;
			set;
		}

		public Brush BrushOnFalse
		{
			get;
			set;
		}

		public BooleanToBrushConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			var boolValue = false;

			if (value is Boolean b)
			{
				boolValue = b;
			}
			else if (value is Boolean?)
			{
				boolValue = ((Boolean?)value).HasValue ? ((Boolean?)value).Value : false;
			}

			// Anything that is not true, including null, false or a value of another type, selects
			// BrushOnFalse.
			if (!boolValue)
				return this.BrushOnFalse;

			return this.BrushOnTrue;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is Brush)
			{
				// Brush does not overload ==, so this is true only for the very same object as
				// BrushOnTrue.
				return (Brush)value == this.BrushOnTrue;
			}

			return false;
		}

		public override Object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}
}
