/*
 * Fills the About window's texts in code from the localized strings and the app settings, after
 * DialogHelper has placed the window relative to its owner. The website and acknowledgments
 * buttons each hand one fixed web address to the default browser, and OK closes the window.
 */
using System.Windows;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;

namespace OffShoot.Dialogs
{
    /// <summary>
    /// The Help menu's About window (MainWindow.ShowAboutDialog opens one at a time, modeless): the app's name
    /// (Pro with a Pro licence), version and release type, description and copyright, with links to the website
    /// and the acknowledgments.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog() : this(null)
        {
        }

        /// <summary>
        /// The parameterless constructor passes a null owner to this one.
        /// </summary>
        public AboutDialog(Window owner)
        {
            DialogHelper.SetStartupLocation(this, owner);
            InitializeComponent();

            // The licence is read only once, here, so the title and heading stay as they were even
            // if the licence changes while the window is open.
            bool pro = SettingProvider.Instance.IsProLicence;
            Title = pro ? Localization.Localized.AboutDialogTitlePro : Localization.Localized.AboutDialogTitle;
            TitleBlock.Text = pro ? SettingProvider.Instance.AppNamePro : SettingProvider.Instance.AppName;
            // The version line is the friendly form of the application version followed by the
            // release type in parentheses, "<version> (<release type>)".
            VersionBlock.Text = $"{VersionFormatting.ToFriendlyString(SettingProvider.Instance.ApplicationVersion)} ({SettingProvider.AppReleaseType})";
            DescriptionBlock.Text = Localization.Localized.AboutDialogDescription;
            CopyrightBlock.Text = Localization.Localized.AboutDialogCopyRight;
            ButtonWebsite.Content = Localization.Localized.AboutDialogButtonWebsite;
            ButtonAcknowledgments.Content = Localization.Localized.AboutDialogButtonAcknowledgments;
            ButtonOk.Content = Localization.Localized.AlertOk;
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot");
        }

        private void AcknowledgmentsButton_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/acknowledgments");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
