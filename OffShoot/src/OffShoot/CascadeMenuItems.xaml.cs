/*
 * Menu item that lists its items in a ListView found inside its own visual tree and remembers
 * which node was clicked last. On every Loaded, the ListView is looked up once, given the
 * ListViewItemTemplate resource, and rebound to the menu's ItemsSource. The click handler stores
 * the clicked item's node in CascadeFromNode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IBusinessLogic.Entities.Nodes;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for CascadeMenuItems.xaml
    /// </summary>
    public partial class CascadeMenuItems : MenuItem
    {
        /// <summary>
        /// Set on the first Loaded that finds a visual child, then reused on later loads.
        /// </summary>
        private ListView _listView;

        public IBusinessLogic.Entities.Nodes.Node CascadeFromNode;

        public CascadeMenuItems()
        {
            InitializeComponent();
            Loaded += MenuItems_Loaded;
        }

        protected void MenuItems_Loaded(object sender, RoutedEventArgs e)
        {
            if (VisualTreeHelper.GetChildrenCount(this) > 0 &&
               _listView == null)
            {
                // Casts the first child of the first visual child, so the template must keep a
                // ListView at that position or the cast throws.
                _listView =
                    (ListView)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(this, 0), 0);

                _listView.ItemTemplate = Resources["ListViewItemTemplate"] as DataTemplate;
            }

            if (_listView != null)
            {
                // Clearing first makes the ListView rebuild its items even when ItemsSource is the
                // same collection as before.
                _listView.ItemsSource = null;
                _listView.ItemsSource = ItemsSource;
            }
        }

        private void CascadingItem_Clicked(object sender, RoutedEventArgs e)
        {
            // Becomes null when the clicked item's DataContext is not a Node.
            CascadeFromNode = (sender as MenuItem).DataContext as Node;
        }
    }
}
