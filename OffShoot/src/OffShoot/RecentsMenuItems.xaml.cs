/*
 * A menu item that shows its items through a ListView found in its own visual tree and records the
 * full path of the recent folder clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for RecentsMenuItems.xaml
    /// </summary>
    public partial class RecentsMenuItems : MenuItem
    {
        ListView _listView;
        public string SelectedPath;

        public RecentsMenuItems()
        {
            InitializeComponent();
            this.Loaded += MenuItems_Loaded;
        }

        protected void MenuItems_Loaded(object sender, RoutedEventArgs e)
        {
            if(VisualTreeHelper.GetChildrenCount(this) > 0 && this._listView == null)
            {
                // The first child of the first child is taken to be the ListView. It is found once
                // and given the item template from this item's resources.
                this._listView = (ListView)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(this, 0), 0);
                this._listView.ItemTemplate = this.Resources["ListViewItemTemplate"] as DataTemplate;
            }
            if(this._listView != null)
            {
                // Clearing the source first makes every load rebind, even when ItemsSource is the
                // same collection.
                this._listView.ItemsSource = null;
                this._listView.ItemsSource = this.ItemsSource;
            }
        }

        private void RecentFolder_Clicked(object sender, RoutedEventArgs e)
        {
            this.SelectedPath = ((sender as Control).DataContext as RecentFolder).FullPath;
        }
    }
}
