/*
 * Context menu control: clicking one of its items hides the storage bound to that item, through
 * the engine singleton.
 */
using System.Windows;
using System.Windows.Controls;
using BusinessLogic.Engine;
using IBusinessLogic.Entities.Storage;

namespace OffShoot.Dialogs
{
    public partial class VisibleStorageMenu : UserControl
    {
        public VisibleStorageMenu()
        {
            InitializeComponent();
        }

        private void AddDiskToHiddenList(object sender, RoutedEventArgs e)
        {
            // The storage is taken from the DataContext of the clicked MenuItem.
            LANRINIAEngineProvider.Instance.HideStorage(((e.OriginalSource as MenuItem).DataContext as IStorage));
        }
    }

}
