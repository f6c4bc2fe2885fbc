/*
 * Spinner control whose width, height and color are dependency properties, so XAML can set, style
 * or bind them. The XAML layout supplies the visuals.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for Spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl
    {
        /// <summary>
        /// All four ARGB components are zero, so the default brush stays fully transparent until
        /// SpinnerColor is set.
        /// </summary>
        private static Color _defaultValueColor = Color.FromArgb(0, 0, 0, 0);

        /// <summary>
        /// The default is 20, and AffectsRender makes WPF re-render the control whenever the value
        /// changes.
        /// </summary>
        public static readonly DependencyProperty SpinnerWidthProperty =
           DependencyProperty.RegisterAttached(nameof(SpinnerWidth), typeof(int), typeof(Spinner), new FrameworkPropertyMetadata(
            20, FrameworkPropertyMetadataOptions.AffectsRender, OnSpinnerWidthChanged));

        private static void OnSpinnerWidthChanged(DependencyObject spinner, DependencyPropertyChangedEventArgs eventArgs)
        {
            (spinner as Spinner).SpinnerWidth = (int)eventArgs.NewValue;
        }

        /// <summary>
        /// Bindings and styles write through the property system directly rather than through this
        /// wrapper, so any logic added to the accessors would be skipped for them.
        /// </summary>
        public int SpinnerWidth
        {
            get { return (int)GetValue(SpinnerWidthProperty); }

            set { SetValue(SpinnerWidthProperty, value); }
        }

        /// <summary>
        /// Same setup as SpinnerWidth: the default is 20 and a change triggers a re-render.
        /// </summary>
        public static readonly DependencyProperty SpinnerHeightProperty =
           DependencyProperty.RegisterAttached(nameof(SpinnerHeight), typeof(int), typeof(Spinner), new FrameworkPropertyMetadata(
            20, FrameworkPropertyMetadataOptions.AffectsRender, OnSpinnerHeightChanged));

        private static void OnSpinnerHeightChanged(DependencyObject spinner, DependencyPropertyChangedEventArgs eventArgs)
        {
            (spinner as Spinner).SpinnerHeight = (int)eventArgs.NewValue;
        }

        public int SpinnerHeight
        {
            get { return (int)GetValue(SpinnerHeightProperty); }

            set { SetValue(SpinnerHeightProperty, value); }
        }

        /// <summary>
        /// Typed as SolidColorBrush, so other Brush kinds cannot be assigned. Every Spinner that
        /// never sets a color shares the one default brush from the metadata.
        /// </summary>
        public static readonly DependencyProperty SpinnerColorProperty =
           DependencyProperty.RegisterAttached(nameof(SpinnerColor), typeof(SolidColorBrush), typeof(Spinner), new FrameworkPropertyMetadata(
            new SolidColorBrush(_defaultValueColor), FrameworkPropertyMetadataOptions.AffectsRender, OnSpinnerColorChanged));

        private static void OnSpinnerColorChanged(DependencyObject spinner, DependencyPropertyChangedEventArgs eventArgs)
        {
            (spinner as Spinner).SpinnerColor = (SolidColorBrush)eventArgs.NewValue;
        }

        public SolidColorBrush SpinnerColor
        {
            get { return (SolidColorBrush)GetValue(SpinnerColorProperty); }

            set { SetValue(SpinnerColorProperty, value); }
        }

        public Spinner()
        {
            InitializeComponent();
        }
    }
}
