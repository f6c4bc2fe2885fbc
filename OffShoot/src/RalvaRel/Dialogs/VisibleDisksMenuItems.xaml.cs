/*
 * Menu item that shows its ItemsSource in a ListView taken from its own template, with rows drawn
 * by a resource-defined item template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalvaRel.Dialogs
{
    /// <summary>
    /// Interaction logic for VisibleDisksMenuItems.xaml
    /// </summary>
    public partial class VisibleDisksMenuItems : MenuItem
    {
        ListView m_ListView;
        public VisibleDisksMenuItems()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MenuItems_Loaded);
        }

        #region Event handlers

        protected void MenuItems_Loaded(object sender, RoutedEventArgs e)
        {
            // The ListView is looked up only once, as the first child of the first visual child;
            // later loads reuse it.
            if (VisualTreeHelper.GetChildrenCount(this) > 0 && m_ListView == null)
            {
                m_ListView = (ListView)(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(this, 0), 0));
                m_ListView.ItemTemplate = Resources["ListViewItemTemplate"] as DataTemplate;
            }

            if (m_ListView != null)
            {
                // Clearing ItemsSource before reassigning the same collection makes the ListView
                // rebuild its rows on each load.
                m_ListView.ItemsSource = null;
                m_ListView.ItemsSource = this.ItemsSource;
            }
        }

        #endregion

    }
}
