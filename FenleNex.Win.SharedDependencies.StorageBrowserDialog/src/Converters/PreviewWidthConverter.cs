/*
 * Turns a dialog width and a preview flag into the GridLength of a preview column in a
 * multi-binding. The column gets zero width when the preview is off or the values are not exactly
 * a double and a bool. A numeric parameter gives the column whatever remains after the dialog
 * width. Without one, the column takes the dialog width itself.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace FenleNex.Win.SharedDependencies.StorageBrowserDialog.Converters
{
    public class PreviewWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 2)
            {
                if (values[0] is double dialogWidth && values[1] is bool textPreview)
                {
                    if (!textPreview)
                    {
                        // Preview hidden → width = 0
                        return new GridLength(0);
                    }
                    // If parameter is the parent width, subtract the dialog width from it
                    if (parameter != null && double.TryParse(parameter.ToString(), out double parentWidth))
                    {
                        // For example, parameter 1200 with dialog width 800 gives 400, and a
                        // dialog width of 1300 is clamped to 0.
                        double previewWidth = parentWidth - dialogWidth;
                        return new GridLength(Math.Max(0, previewWidth));
                    }
                    return new GridLength(dialogWidth);
                }
            }
            return new GridLength(0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
