/*
 * Gives the rendered width of a value's text in the converter's font family and size, plus an
 * extra amount taken from the binding parameter, for use as a width in bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace OffShoot.Converters
{
	public class TextWidthConverter : DependencyObject, IValueConverter
	{
		public static readonly DependencyProperty ConverterFontFamilyProperty = DependencyProperty.Register("ConverterFontFamily",
			typeof(FontFamily), typeof(TextWidthConverter));

		public FontFamily ConverterFontFamily
		{
			get
			{
				return (FontFamily)GetValue(ConverterFontFamilyProperty);
			}
			set
			{
				SetValue(ConverterFontFamilyProperty, value);
			}
		}

		public static readonly DependencyProperty ConverterFontSizeProperty = DependencyProperty.Register("ConverterFontSize",
			typeof(int), typeof(TextWidthConverter));

		public int ConverterFontSize
		{
			get
			{
				return (int)GetValue(ConverterFontSizeProperty);
			}
			set
			{
				SetValue(ConverterFontSizeProperty, value);
			}
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Double adjust = 0;
			// The parameter must convert to Int32; for example, "10" adds 10. With no parameter
			// nothing is added, and a null value yields only this amount.
			if (parameter != null)
			{
				adjust = System.Convert.ToInt32(parameter);
			}

			// The text is always measured left to right at normal style, weight and stretch,
			// whatever style the displayed text uses.
			return value == null ? (object)adjust : (object)(new FormattedText(value.ToString()
													, CultureInfo.CurrentCulture
													, FlowDirection.LeftToRight
													, new Typeface(ConverterFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
													, ConverterFontSize
													, Brushes.Black
													, new NumberSubstitution()).Width + adjust);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return string.Empty;
		}
	}
}
