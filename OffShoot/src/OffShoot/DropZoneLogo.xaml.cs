/*
 * Centre logo of the drop zone: a border holding either a plus icon or an arrow icon, switched by
 * SetCenterLogoVisibility, which DropZone calls whenever its look changes. It starts out showing
 * the arrow.
 */
using System.Windows;
using System.Windows.Controls;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for DropZoneLogo.xaml.
    /// </summary>
    public partial class DropZoneLogo : UserControl
    {

        public DropZoneLogo()
        {
            InitializeComponent();

            SetCenterLogoVisibility(LogoVisibilty.Arrow);
        }

        /// <summary>
        /// Disabled hides the border and both icons, while Plus and Arrow each show the border with
        /// one icon, so no case shows both icons; any other value changes nothing.
        /// </summary>
        public void SetCenterLogoVisibility(LogoVisibilty visibility)
        {
            switch (visibility)
            {
                case LogoVisibilty.Disabled:
                    _border.Visibility = Visibility.Collapsed;
                    _iconPlus.Visibility = Visibility.Collapsed;
                    _iconArrow.Visibility = Visibility.Collapsed;
                    break;
                case LogoVisibilty.Plus:
                    _border.Visibility = Visibility.Visible;
                    _iconPlus.Visibility = Visibility.Visible;
                    _iconArrow.Visibility = Visibility.Collapsed;
                    break;
                case LogoVisibilty.Arrow:
                    _border.Visibility = Visibility.Visible;
                    _iconPlus.Visibility = Visibility.Collapsed;
                    _iconArrow.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }
    }
}
