/*
 * Multiplies every boxed double among the bound values and skips the rest, ints included. For
 * example, 2.0, 3.0 and a string give 6, and no doubles give 1; converting back throws.
 */
using System;
using System.Windows.Data;

namespace OffShoot.Converters
{
	public class MultiplyConverter : IMultiValueConverter
	{
		public Object Convert(Object[] values, Type TargetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			Double result = 1;
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] is double)
				{
					result *= (double)values[i];
				}
			}

			return result;
		}

		public Object[] ConvertBack(Object value, Type[] TargetTypes, Object parameter,
											 System.Globalization.CultureInfo culture)
		{
			throw new System.Exception("Not implemented");
		}
	}
}
