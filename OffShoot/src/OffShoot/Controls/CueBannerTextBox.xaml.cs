/*
 * A TextBox with an extra CueBanner string, kept in a dependency property whose default is an
 * empty string so that it can be bound or styled.
 */
using System.Windows;
using System.Windows.Controls;

namespace OffShoot.Controls
{
	/// <summary>
	/// Interaction logic for CueBannerTextBox.xaml
	/// </summary>
	public partial class CueBannerTextBox : TextBox
	{
        private static readonly DependencyProperty _cueBannerProperty =
            DependencyProperty.Register("CueBanner", typeof(string), typeof(CueBannerTextBox),
            new FrameworkPropertyMetadata(string.Empty));

        public string CueBanner
        {
            get { return (string)GetValue(_cueBannerProperty); }
            set { SetValue(_cueBannerProperty, value); }
        }

        public CueBannerTextBox()
		{
			InitializeComponent();
		}
	}
}
