using System.Windows.Controls;

namespace OffShoot.Controls
{
	/// <summary>
	/// Interaction logic for ComboBox.xaml
	/// </summary>
	public partial class ComboBox : UserControl
	{
		/// <summary>
		/// The layout comes entirely from ComboBox.xaml.
		/// </summary>
		public ComboBox()
		{
			InitializeComponent();
		}
	}
}
