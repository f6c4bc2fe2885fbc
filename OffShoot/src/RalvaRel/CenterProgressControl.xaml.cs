/*
 * Hosts a pane whose button click is relayed to listeners as a SwitchPaneClicked event, with this
 * control as sender and empty event args.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalvaRel
{
    /// <summary>
    /// Interaction logic for PaneTransferView.xaml
    /// </summary>
    public partial class CenterProgressControl : UserControl, IViewPanel
    {
        public CenterProgressControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised with EventArgs.Empty on each click of the button; nothing is raised when no
        /// listener is attached.
        /// </summary>
        public event EventHandler SwitchPaneClicked;
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SwitchPaneClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
