/*
 * Code-behind that forwards the report logo control's add and remove image events to the
 * ReportingSettingsViewModel held in DataContext.
 */
using OffShoot.Controls;
using System;
using System.Windows.Controls;

namespace OffShoot.Settings.Reporting
{
    /// <summary>
    /// Interaction logic for ReportingSettingsView.xaml
    /// </summary>
    public partial class ReportingSettingsView : UserControl
    {
        public ReportingSettingsView()
        {
            InitializeComponent();
        }

        private void ReportLogoButton_AddImageClick(object sender, EventArgs e)
        {
            // The as cast yields null instead of throwing when DataContext is unset or of another
            // type, and the null-conditional call then makes the handler do nothing.
            ReportingSettingsViewModel viewModel = DataContext as ReportingSettingsViewModel;
            viewModel?.AddReportLogo();
        }

        private void ReportLogoButton_RemoveImageClick(object sender, EventArgs e)
        {
            ReportingSettingsViewModel viewModel = DataContext as ReportingSettingsViewModel;
            viewModel?.RemoveReportLogo();
        }
    }
}
