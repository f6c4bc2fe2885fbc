/*
 * Code-behind for a user control that takes the Pro license state through a bindable IsProLicence
 * property, which defaults to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalvaRel.Settings.UIControls
{
    /// <summary>
    /// Interaction logic for ProButton.xaml
    /// </summary>
    public partial class ProButton : UserControl
    {
        public ProButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF bindings and styles set the value through this registration rather than the CLR
        /// wrapper below. Logic added to that wrapper's setter would therefore be skipped; property
        /// metadata callbacks are where such logic runs.
        /// </summary>
        public static readonly DependencyProperty IsProLicenceProperty = DependencyProperty.Register("IsProLicence", typeof(bool), typeof(ProButton),
            new FrameworkPropertyMetadata(false));

        public bool IsProLicence
        {
            get { return (bool)GetValue(IsProLicenceProperty); }
            set { SetValue(IsProLicenceProperty, value); }
        }
    }
}
