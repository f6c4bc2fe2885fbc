/*
 * Code-behind for the cloud locations list. It opens a row's context menu on left click and
 * decides afterwards whether to keep the list selection. _selectedItem remembers the item the menu
 * was opened for. On close, the selection is cleared if it is still that item; otherwise the new
 * selection is remembered.
 */
using System.Windows;
using System.Windows.Controls;

namespace OffShoot.Settings.Cloud
{
    /// <summary>
    /// Interaction logic for CloudSettingsIntegrationView.xaml
    /// </summary>
    public partial class CloudSettingsIntegrationView
    {
        private object _selectedItem;

        public CloudSettingsIntegrationView()
        {
            InitializeComponent();
        }

        public void OpenContextMenuLeftClick(object sender, RoutedEventArgs e)
        {
            // For example, with item A selected and nothing remembered, a left click remembers A,
            // and closing the menu while A is still selected deselects A.
            if (_selectedItem == null)
            {
                _selectedItem = S3Locations.SelectedItem;
            }
            ((Control)sender).ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// A context menu is not part of the view's visual tree and does not inherit its
        /// DataContext, so the view's DataContext is copied in each time the menu opens.
        /// </summary>
        public void OnContextMenuOpened(object sender, RoutedEventArgs args)
        {
            ((Control)sender).DataContext = this.DataContext;
        }
        public void OnContextMenuClosed(object sender, RoutedEventArgs args)
        {
            if (_selectedItem == S3Locations.SelectedItem)
            {
                S3Locations.SelectedItem = null;
                _selectedItem = null;
            }
            else
            {
                _selectedItem = S3Locations.SelectedItem;
            }
            
        }
    }
}
