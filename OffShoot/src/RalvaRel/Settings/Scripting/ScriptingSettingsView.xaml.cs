/*
 * Code-behind for the scripting settings view; it only loads the XAML through InitializeComponent
 * and adds no behavior.
 */
using System.Windows.Controls;
using HedgeSettings;
using log4net;
using Utilities;
using Utilities.Browser;
using IOPath = Utilities.IO.IOPath;

namespace RalvaRel.Settings.Scripting
{
    /// <summary>
    /// Interaction logic for ScriptingSettingsView.xaml
    /// </summary>
    public partial class ScriptingSettingsView
    {
        public ScriptingSettingsView()
        {
            InitializeComponent();
        }
    }
}
