using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FenleNex.Win.SharedDependencies.Utilities.UserInterface
{
    public static class UIHelper
    {
        /// <summary>
        /// Moves keyboard focus away from the focused child of the element to the element itself, e.g. so that a text
        /// box's binding is written back before the element is read or closed.
        /// </summary>
        public static void SetFocusToParent(FrameworkElement element)
        {
            var scope = FocusManager.GetFocusScope(element);
            FocusManager.SetFocusedElement(scope, element);
            Keyboard.Focus(element as IInputElement);
        }

        /// <summary>
        /// The width the widest of the texts needs in the given font, plus maxWidth for the rest of the control
        /// (a combo box's arrow and padding); no texts give maxWidth alone.
        /// </summary>
        public static double GetRequiredWidth(IEnumerable<string> texts, FontFamily fontFamily, double fontSize, double maxWidth = 0)
        {
            var typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var widest = (texts ?? Enumerable.Empty<string>())
                .Select(text => new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, 1.0).WidthIncludingTrailingWhitespace)
                .DefaultIfEmpty(0)
                .Max();
            return Math.Ceiling(widest + maxWidth);
        }
    }
}
