/*
 * Code-behind for the scripting settings view; its constructor only loads the XAML-defined
 * content.
 */
using System.Windows.Controls;

namespace OffShoot.Settings.Scripting
{
    /// <summary>
    /// Interaction logic for ScriptingSettingsView.xaml
    /// </summary>
    public partial class ScriptingSettingsView : UserControl
    {
        public ScriptingSettingsView()
        {
            InitializeComponent();
        }
    }
}
