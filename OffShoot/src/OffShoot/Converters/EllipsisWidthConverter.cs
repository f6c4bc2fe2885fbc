/*
 * Shortens text to fit a width by cutting characters from its middle and inserting "...",
 * measuring with the converter's own font family and size. The binding supplies the text and the
 * available width. An optional third value set to true returns the text untouched, and an optional
 * fourth value is subtracted from the width.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace OffShoot.Converters
{
	public class EllipsisWidthConverter : DependencyObject, IMultiValueConverter
	{
		public static readonly DependencyProperty ConverterFontFamilyProperty = DependencyProperty.Register("ConverterFontFamily",
			typeof(FontFamily), typeof(EllipsisWidthConverter));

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
			typeof(int), typeof(EllipsisWidthConverter));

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

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			var textPart = values[0] as string;
			if (string.IsNullOrEmpty(textPart))
			{
				return textPart;
			}

			if (values.Length > 2 && values[2] is bool && (bool)values[2])
			{
				return values[0];
			}

			// UnsetValue arrives while the width binding is not yet resolved; without a positive
			// width the text is returned as it is.
			if (values.Length > 1 && values[1] != DependencyProperty.UnsetValue && (double)values[1] > 0)
			{
				var availableWidth = (double)values[1];
				if (values.Length > 3 && values[3] is double)
				{
					availableWidth -= (double)values[3];
				}

				var fmtOg = new FormattedText(textPart
					, CultureInfo.CurrentCulture
					, FlowDirection.LeftToRight
					, new Typeface(ConverterFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
					, ConverterFontSize
					, Brushes.Black
					, new NumberSubstitution());

				if (fmtOg.Width <= availableWidth)
				{
					return textPart;
				}

				int i;

				// Each step keeps Length/2 - i leading and Length - Length/2 - i trailing
				// characters; for 10 characters, i=1 gives 4 + "..." + 4. If nothing fits, the
				// loop ends at i=4, and the result is 1 + "..." + 1.
				for (i = 0; i < (textPart.Length - 1) / 2; i++)
				{
					var fmt = new FormattedText(textPart.Substring(0, textPart.Length / 2 - i) + "..." + textPart.Substring(textPart.Length / 2 + i, textPart.Length - textPart.Length / 2 - i)
						, CultureInfo.CurrentCulture
						, FlowDirection.LeftToRight
						, new Typeface(ConverterFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
						, ConverterFontSize
						, Brushes.Black
						, new NumberSubstitution());

					if (!(fmt.Width > availableWidth))
						break;
				}

				return textPart.Substring(0, textPart.Length / 2 - i) + "..." + textPart.Substring(textPart.Length / 2 + i, textPart.Length - textPart.Length / 2 - i);
			}

			return (object)values[0];
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			// Returns the displayed text as the single value; the ellipsis is not undone.
			object[] values = new string[1] { value.ToString() };
			return values;
		}
	}
}
