/*
 * Handles keyboard and mouse events for the storage browser tree and passes them to the
 * TreeViewItemViewModel in each control's DataContext. Space toggles the collection selection,
 * Ctrl+Enter starts label editing and Ctrl+A selects all, while Return or Escape ends label
 * editing. When the selection moves to a pristine StorageBrowserNewFolderViewModel, a
 * background-priority dispatcher call finds its container with GetTreeViewItem and its first
 * TextBox with FindChild, then focuses it. NewFolderEditKeyUp marks the folder non-pristine and,
 * on Escape or on Return with an empty name, removes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenleNex.Win.SharedDependencies.StorageBrowser.ViewModels;

namespace FenleNex.Win.SharedDependencies.StorageBrowser.Views;

public partial class StorageBrowser : UserControl
{
    public StorageBrowser()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A context menu is not part of the panel's visual tree, so the panel's DataContext is copied
    /// to the menu for its bindings.
    /// </summary>
    public void OpenContextMenuRightClick(object sender, RoutedEventArgs e)
    {
        (sender as StackPanel).ContextMenu.IsOpen = true;
        (sender as StackPanel).ContextMenu.DataContext = (sender as StackPanel).DataContext;
    }

    public void LabelEditKeyUp(object sender, KeyEventArgs e)
    {
        // Both keys end editing through the item's command; marking them handled keeps the key
        // from also reaching the tree's handlers.
        if (e.Key == Key.Return || e.Key == Key.Escape)
        {
            ((sender as TextBox).DataContext as TreeViewItemViewModel)
                .StopEditLabelCommand.Execute(null);
            e.Handled = true;
        }

        // Space is marked handled so typing a space in the label does not bubble up to
        // OnTreeViewKeyUp and toggle the checkbox.
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    public void OnTreeViewKeyUp(object sender, KeyEventArgs e)
    {
        // This is null when nothing is selected or when the selected item is not a
        // TreeViewItemViewModel.
        var selected = (sender as TreeView).SelectedItem as TreeViewItemViewModel;

        if (selected is null)
        {
            return;
        }

        if (e.Key == Key.Space)
        {
            selected.IsSelectedCollection = !selected.IsSelectedCollection;
        }

        // The equality check requires Control alone, so Ctrl+Shift+Enter does not match.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Return)
        {
            selected.LabelKeyPressed();
        }

        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
        {
            selected.SelectAllKeyPressed();
        }
    }

    private void LabelTextBoxFocus(object sender, DependencyPropertyChangedEventArgs e)
    {
        var textBox = sender as TextBox;

        if (textBox != null)
        {
            // Focusing the box and selecting all of its text means typing replaces the whole
            // label.
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    private void NewFolderTextBoxFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var textBox = sender as TextBox;
        if (textBox != null)
        {
            textBox.SelectAll();
        }
    }

    private void NewFolderEditKeyUp(object sender, KeyEventArgs e)
    {
        var textBox = sender as TextBox;
        (textBox.DataContext as StorageBrowserNewFolderViewModel).Pristine = false;

        if (e.Key == Key.Return || e.Key == Key.Escape)
        {
            // Setting IsSelected to false and then true re-selects the item even though it was
            // already selected.
            e.Handled = true;
            (textBox.DataContext as TreeViewItemViewModel).IsSelected = false;
            (textBox.DataContext as TreeViewItemViewModel).IsSelected = true;

            // Escape always discards the new folder; Return discards it only when the name is
            // empty.
            if (e.Key == Key.Escape || string.IsNullOrEmpty(textBox.Text))
            {
                (textBox.DataContext as StorageBrowserNewFolderViewModel).Remove();
            }
        }
    }

    /// <summary>
    ///     Focus the text box of a newly created folder
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TreeViewSelectedItemChange(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        var treeView = sender as TreeView;

        treeView.Focus();

        var newValue = e.NewValue;

        //Focus on text box is new folder is created
        var newFolder = newValue as StorageBrowserNewFolderViewModel;
        // Only a new folder whose name has not been touched gets its text box focused.
        if (newFolder is not null && newFolder.Pristine)
        {
            // Background priority defers the lookup until higher-priority work such as layout has
            // run, so the item's container and template exist by then.
            treeView
                .Dispatcher
                .BeginInvoke(
                    new Action(() =>
                    {
                        //get selected item
                        TreeViewItem item = GetTreeViewItem(treeView, newFolder);
                        if (item != null)
                        {
                            var textBox = this.FindChild<TextBox>(item);
                            if (textBox is not null)
                            {
                                Keyboard.Focus(textBox);
                            }
                        }
                    }),
                    DispatcherPriority.Background
                );
        }
    }

    /// <summary>
    /// Gets the container from item tree recursively
    /// </summary>
    /// <param name="container">The container.</param>
    /// <param name="item">The item.</param>
    /// /// /// <see cref="ItemContainerGenerator"/>
    public TreeViewItem GetTreeViewItem(ItemsControl container, object item)
    {
        // A child whose container has not been generated yields null here, which ends that branch
        // of the recursion.
        if (container == null)
            return null;

        var treeItem = container.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

        if (treeItem != null)
            return treeItem;

        else if (container is TreeView)
        {
            treeItem = container.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

            if (treeItem != null)
                return treeItem;
        }

        // Depth-first search that recurses into each child's container until one of them holds the
        // item.
        foreach (var subitem in container.Items)
        {
            var subTreeItem = container.ItemContainerGenerator.ContainerFromItem(subitem) as TreeViewItem;
            var resultOfSearch = GetTreeViewItem(subTreeItem, item);

            if (resultOfSearch != null)
                return resultOfSearch;
        }

        return null;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first descendant of type T in child
    /// order; the parent itself is not tested.
    /// </summary>
    private T FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent is null)
            return null;

        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

            if (child is T item)
                return item;

            T result = FindChild<T>(child);
            if (result != null)
                return result;
        }

        return null;
    }
}
