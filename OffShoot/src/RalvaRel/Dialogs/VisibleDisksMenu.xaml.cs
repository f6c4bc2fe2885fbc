/*
 * Context menu for visible disks: choosing an item hides the drive in that menu item's DataContext
 * by passing it to the engine's HideDisk.
 */
using BusinessLogic.Engine;
using System.Windows;
using System.Windows.Controls;

namespace RalvaRel.Dialogs
{
    public partial class VisibleDisksMenu : UserControl
    {
        public VisibleDisksMenu()
        {
            InitializeComponent();
        }

        #region Event handlers

        private void AddDiskToHiddenList(object sender, RoutedEventArgs e)
        {
            LANRINIAEngineProvider.Instance.HideDisk((e.OriginalSource as MenuItem).DataContext as IBusinessLogic.Entities.Storage.Drive);
        }

        #endregion
    }
}
