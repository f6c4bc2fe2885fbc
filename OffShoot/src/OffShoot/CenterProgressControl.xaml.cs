/*
 * A user control that turns its button click into a SwitchPaneClicked event, raised with no event
 * data.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace OffShoot
{
    /// <summary>
    /// Interaction logic for PaneTransferView.xaml
    /// </summary>
    public partial class CenterProgressControl : UserControl, IViewPanel
    {
        public CenterProgressControl()
        {
            this.InitializeComponent();
        }

        public event EventHandler SwitchPaneClicked;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers, the null-conditional call skips raising the event.
            SwitchPaneClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
