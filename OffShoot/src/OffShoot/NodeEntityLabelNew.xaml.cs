/*
 * WPF user control whose constructor loads the layout declared in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace OffShoot
{
	public partial class NodeEntityLabelNew : UserControl
	{
		public NodeEntityLabelNew()
		{
			// Must run before any named child element is used.
			InitializeComponent();
		}
	}
}
