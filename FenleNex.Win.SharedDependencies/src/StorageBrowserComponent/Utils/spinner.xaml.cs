/*
 * Code-behind for a spinner control that exposes its width, height and color as dependency
 * properties, so they can be set in XAML, bound or styled. Each registration marks its property as
 * affecting rendering and attaches a change callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Utils
{
    /// <summary>
    ///     Logica di interazione per spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl
    {
        public Spinner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An alpha of 0 makes the default brush fully transparent. That one brush instance serves
        /// as the default for every Spinner.
        /// </summary>
        private static Color m_DefaultValueColor = Color.FromArgb(0, 0, 0, 0);


        /// <summary>
        /// Registered as attached with a default of 20, and AffectsRender makes WPF re-render the
        /// control when the value changes.
        /// </summary>
        public static readonly DependencyProperty SpinnerWidthProperty =
            DependencyProperty.RegisterAttached("SpinnerWidth", typeof(int), typeof(Spinner), new FrameworkPropertyMetadata(20, FrameworkPropertyMetadataOptions.AffectsRender, OnSpinnerWidthChanged));

        /// <summary>
        /// Writes the new value back through the wrapper, and because it equals the stored value,
        /// WPF raises no second change. The cast requires the target to be a Spinner.
        /// </summary>
        private static void OnSpinnerWidthChanged(DependencyObject spinner, DependencyPropertyChangedEventArgs eventArgs)
        {
            ((Spinner)spinner).SpinnerWidth = (int)eventArgs.NewValue;
        }

        public int SpinnerWidth
        {
            get { return (int)GetValue(SpinnerWidthProperty); }
            set { SetValue(SpinnerWidthProperty, value); }
        }




        public static readonly DependencyProperty SpinnerHeightProperty =
            DependencyProperty.RegisterAttached("SpinnerHeight", typeof(int), typeof(Spinner), new FrameworkPropertyMetadata(20, FrameworkPropertyMetadataOptions.AffectsRender, OnSpinnerHeightChanged));

        /// <summary>
        /// Same pattern as the width callback; SpinnerHeight also defaults to 20.
        /// </summary>
        private static void OnSpinnerHeightChanged(DependencyObject spinner, DependencyPropertyChangedEventArgs eventArgs)
        {
            ((Spinner)spinner).SpinnerHeight = (int)eventArgs.NewValue;
        }

        public int SpinnerHeight
        {
            get { return (int)GetValue(SpinnerHeightProperty); }
            set { SetValue(SpinnerHeightProperty, value); }
        }



        public static readonly DependencyProperty SpinnerColorProperty =
            DependencyProperty.RegisterAttached("SpinnerColor", typeof(SolidColorBrush), typeof(Spinner), new FrameworkPropertyMetadata(new SolidColorBrush(m_DefaultValueColor), FrameworkPropertyMetadataOptions.AffectsRender, OnSpinnerColorChanged));

        /// <summary>
        /// Same write-back pattern, so the brush must be a SolidColorBrush and the target a
        /// Spinner.
        /// </summary>
        private static void OnSpinnerColorChanged(DependencyObject spinner, DependencyPropertyChangedEventArgs eventArgs)
        {
            ((Spinner)spinner).SpinnerColor = (SolidColorBrush)eventArgs.NewValue;
        }

        public SolidColorBrush SpinnerColor
        {
            get { return (SolidColorBrush)GetValue(SpinnerColorProperty); }
            set { SetValue(SpinnerColorProperty, value); }
        }

    }
}
