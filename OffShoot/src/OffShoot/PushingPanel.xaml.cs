using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for PushingPanel.xaml
    /// </summary>
    public partial class PushingPanel : UserControl
    {
        public PushingPanel()
        {
            InitializeComponent();
        }

        public object PushingContent
        {
            get { return (object)GetValue(PushingContentProperty); }
            set { SetValue(PushingContentProperty, value); }
        }

        // Using a DependencyProperty as the backing store for PushingContent.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty PushingContentProperty =
            DependencyProperty.Register("PushingContent", typeof(object), typeof(PushingPanel), new UIPropertyMetadata(null));

        public bool Enabled
        {
            get { return (bool)GetValue(EnabledProperty); }
            set { SetValue(EnabledProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Enabled.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.Register("Enabled", typeof(bool), typeof(PushingPanel), new PropertyMetadata(false));


        /// <summary>
        /// MarginTop is a string attached property. Setting it replaces only the top margin of the
        /// element and leaves the other three sides as they were.
        /// </summary>
        public static string GetMarginTop(FrameworkElement element)
        {
            return (string)element.GetValue(MarginTopProperty);
        }

        public static void SetMarginTop(FrameworkElement element, string value)
        {
            element.SetValue(MarginTopProperty, value);
        }
        public static readonly DependencyProperty MarginTopProperty =
          DependencyProperty.RegisterAttached("MarginTop", typeof(string), typeof(PushingPanel), new UIPropertyMetadata(OnMarginTopPropertyChanged));

        /// <summary>
        /// Callback for setting the MarginTop property
        /// </summary>
        /// <param name="obj">Attached object</param>
        /// <param name="args">Args for the change</param>
        private static void OnMarginTopPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            FrameworkElement element = obj as FrameworkElement;
            if (element != null)
            {
                try
                {
                    // A fresh NumberFormatInfo uses invariant formatting. Only the decimal
                    // separator is taken from the current culture, so "12,5" is parsed as 12.5 in
                    // cultures that use a comma.
                    NumberFormatInfo format = new NumberFormatInfo();
                    format.NegativeSign = "-"; // Needed for use on MacOS Mono
                    format.NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                    double value = double.Parse((string)args.NewValue, format);
                    Thickness margin = element.Margin;
                    // Rounds up to a whole number, so 12.1 and 12.9 both give a top margin of 13.
                    margin.Top = Convert.ToInt32(Math.Ceiling(value));
                    element.Margin = margin;
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
