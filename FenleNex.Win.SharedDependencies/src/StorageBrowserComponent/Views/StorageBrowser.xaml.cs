/*
 * Code-behind for the storage browser control. It selects the text of label-edit boxes when they
 * get focus and ends label editing on Enter or Escape. It also maps TreeView key-ups to the
 * selected node's view-model: Space toggles its checkbox, while Ctrl+Enter and Ctrl+A call its
 * label and select-all handlers. Changing the selected tree item moves keyboard focus back to the
 * TreeView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.ViewModels;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Views
{
    /// <summary>
    /// StorageBrowser.xaml 的交互逻辑
    /// </summary>
    public partial class StorageBrowser : UserControl
    {
        public StorageBrowser()
        {

            InitializeComponent();
        }

        private void NewFolderTextBoxFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        public void LabelEditKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Escape)
            {
                // stop editing
                ((sender as TextBox).DataContext as TreeViewItemViewModel).StopEditLabelCommand.Execute(null);
            }
            // Space is marked handled in the text box, so the bubbling key-up does not reach the
            // TreeView handler that would toggle the checkbox.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        public void OnTreeViewKeyUp(object sender, KeyEventArgs e)
        {
            TreeViewItemViewModel selectedItem = (sender as TreeView).SelectedItem as TreeViewItemViewModel;
            if (selectedItem == null)
            {
                return;
            }
            if (e.Key == Key.Space)
            {
                // A null (partly selected) checkbox stays null; otherwise Space flips between true
                // and false.
                selectedItem.IsSelectedCollection = selectedItem.IsSelectedCollection == null ? null : !selectedItem.IsSelectedCollection;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.Enter)
                {
                    selectedItem.LabelKeyPressed();
                }
                else if (e.Key == Key.A)
                {
                    selectedItem.SelectAllKeyPressed();
                }
            }
        }

        private void LabelTextBoxFocus(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }

        private void TreeViewSelectedItemChange(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Set Focus to TreeView to enable keyboard navigation
            (sender as TreeView).Focus();
        }
    }
}
