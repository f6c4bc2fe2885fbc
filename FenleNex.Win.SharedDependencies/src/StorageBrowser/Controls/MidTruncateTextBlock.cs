/*
 * Shows FullText through Text, cutting characters out of its middle and inserting an ellipsis when
 * it is wider than the space allowed. A change to any of its three properties, the Loaded event
 * and each size change of the observed ancestor all recompute Text. On load it finds that ancestor
 * and subscribes to its SizeChanged event, and on unload it unsubscribes, so width tracking lasts
 * only while the control is loaded. The allowed width is the ancestor's width minus ReservedWidth,
 * and a binary search picks how many characters to keep at each end.
 */
namespace FenleNex.Win.SharedDependencies.StorageBrowser.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// A TextBlock that truncates text in the middle with "..." when it exceeds the available width.
    /// Supports observation of an ancestor's width changes via a control type specified through XAML.
    /// </summary>
    public class MidTruncateTextBlock : TextBlock
    {
        public static readonly DependencyProperty FullTextProperty =
            DependencyProperty.Register(
                nameof(FullText),
                typeof(string),
                typeof(MidTruncateTextBlock),
                new PropertyMetadata(string.Empty, OnPropertyChanged));

        /// <summary>
        /// Subtracted from the ancestor's width before truncating; it defaults to 80.
        /// </summary>
        public static readonly DependencyProperty ReservedWidthProperty =
            DependencyProperty.Register(
                nameof(ReservedWidth),
                typeof(double),
                typeof(MidTruncateTextBlock),
                new PropertyMetadata(80.0, OnPropertyChanged));

        public static readonly DependencyProperty WidthObservableAncestorTypeProperty =
            DependencyProperty.Register(
                nameof(WidthObservableAncestorType),
                typeof(Type),
                typeof(MidTruncateTextBlock),
                new PropertyMetadata(null, OnPropertyChanged));

        private const string Ellipsis = "…";
        /// <summary>
        /// Floor for the allowed width, so a narrow ancestor or a large ReservedWidth never leaves
        /// less than 50.
        /// </summary>
        private const double MinTextWidth = 50.0;
        /// <summary>
        /// The observed ancestor, set on load and cleared on unload; while it is null the width is
        /// unlimited.
        /// </summary>
        private FrameworkElement _widthSource;

        public string FullText
        {
            get => (string)GetValue(FullTextProperty);
            set => SetValue(FullTextProperty, value);
        }

        public double ReservedWidth
        {
            get => (double)GetValue(ReservedWidthProperty);
            set => SetValue(ReservedWidthProperty, value);
        }

        /// <summary>
        /// The type of the ancestor element whose width changes should be observed.
        /// If null, automatically searches for the nearest UserControl ancestor.
        /// </summary>
        public Type WidthObservableAncestorType
        {
            get => (Type)GetValue(WidthObservableAncestorTypeProperty);
            set => SetValue(WidthObservableAncestorTypeProperty, value);
        }

        public MidTruncateTextBlock()
        {
            // Built-in trimming is off, so only the middle truncation shortens the text.
            TextTrimming = TextTrimming.None;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MidTruncateTextBlock control)
            {
                control.UpdateTruncatedText();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // An explicit type is matched from the parent upward, including subclasses. Otherwise
            // the nearest UserControl in the visual tree is used.
            _widthSource = WidthObservableAncestorType is not null
                ? FindAncestorByType(WidthObservableAncestorType)
                : FindAncestor<UserControl>(this);

            if (_widthSource is not null)
            {
                _widthSource.SizeChanged += OnAncestorSizeChanged;
            }

            UpdateTruncatedText();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching stops the ancestor's event from calling into an unloaded control. A later
            // load subscribes again.
            if (_widthSource is not null)
            {
                _widthSource.SizeChanged -= OnAncestorSizeChanged;
                _widthSource = null;
            }
        }

        private void OnAncestorSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            UpdateTruncatedText();
        }

        private void UpdateTruncatedText()
        {
            if (string.IsNullOrEmpty(FullText))
            {
                Text = string.Empty;
                return;
            }

            var availableWidth = GetAvailableWidth();
            Text = TruncateMiddle(FullText, availableWidth);
        }

        private double GetAvailableWidth()
        {
            // Before layout, ActualWidth is 0, and double.MaxValue then lets the full text show.
            if (_widthSource is null || _widthSource.ActualWidth <= 0)
            {
                return double.MaxValue;
            }

            // Example: an ActualWidth of 300 with a ReservedWidth of 80 gives 220, while an
            // ActualWidth of 100 gives 20, which is raised to 50.
            return Math.Max(_widthSource.ActualWidth - ReservedWidth, MinTextWidth);
        }

        private string TruncateMiddle(string text, double maxWidth)
        {
            if (MeasureText(text) <= maxWidth)
            {
                return text;
            }

            // If even the ellipsis alone does not fit, it is shown by itself.
            if (MeasureText(Ellipsis) >= maxWidth)
            {
                return Ellipsis;
            }

            // Binary search for the largest count, mid, of characters kept at each end. Setting
            // high to Length / 2 keeps the two ends from overlapping. For "abcdefghij", high is 5,
            // and a mid of 2 gives "ab…ij". A mid of 0 is just the ellipsis, which the check above
            // guarantees fits.
            var low = 0;
            var high = text.Length / 2;
            var result = Ellipsis;

            while (low <= high)
            {
                var mid = (low + high) / 2;
                var candidate = text[..mid] + Ellipsis + text[^mid..];

                if (MeasureText(candidate) <= maxWidth)
                {
                    result = candidate;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            return result;
        }

        private double MeasureText(string text)
        {
            // Measures with the control's current font settings and its DPI scale, so the widths
            // match what is rendered.
            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection,
                typeface,
                FontSize,
                Foreground,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Trailing spaces count toward the width.
            return formattedText.WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Starts at current itself and walks up the visual parents, returning null past the root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current)
            where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T ancestor)
                {
                    return ancestor;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Starts from the parent, so this control itself never matches. Returns null if nothing
        /// matches or if the match is not a FrameworkElement.
        /// </summary>
        private FrameworkElement FindAncestorByType(Type type)
        {
            DependencyObject current = this;

            while (current is not null)
            {
                current = VisualTreeHelper.GetParent(current);

                if (current?.GetType() == type || current?.GetType().IsSubclassOf(type) == true)
                {
                    return current as FrameworkElement;
                }
            }

            return null;
        }
    }
}
