/*
 * Menu item that, on every Loaded event, finds the ListView inside its own template and gives it
 * this item's ItemsSource and the ListViewItemTemplate resource.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#endregion

namespace OffShoot.Dialogs
{
    public partial class VisibleStorageMenuItems : MenuItem
    {
        private ListView _listView;

        public VisibleStorageMenuItems()
        {
            InitializeComponent();
            this.Loaded += MenuItems_Loaded;
        }

        protected void MenuItems_Loaded(Object sender, RoutedEventArgs e)
        {
            // The ListView is looked up only once, after the template has produced children, as
            // the first child of the first child.
            if (VisualTreeHelper.GetChildrenCount(this) > 0 && _listView == null)
            {
                _listView = (ListView)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(this, 0), 0);
                _listView.ItemTemplate = this.Resources["ListViewItemTemplate"] as DataTemplate;
            }

            if (_listView != null)
            {
                // Setting null first makes the ListView rebuild its items even when ItemsSource is
                // the same collection.
                _listView.ItemsSource = null;
                _listView.ItemsSource = ItemsSource;
            }
        }
    }
}
