/*
 * Modal window that promotes the Pro upgrade. Show creates a new dialog centred on its owner and
 * blocks until it closes. OK closes it, and the other buttons open the product page, or the store
 * page for the current license's product key, in the default browser.
 */
using HedgeSettings;
using LimeLM;
using System.Windows;
using System.Windows.Controls;
using Utilities.Browser;

namespace RalvaRel.Dialogs
{
    /// <summary>
    /// Interaction logic for ProDialog.xaml
    /// </summary>
    public partial class ProDialog : Window
    {
        #region Member fields

        /// <summary>
        /// OkButton_Click closes the window through this field, so closing depends on the dialog
        /// having been opened with Show.
        /// </summary>
        private static ProDialog _ProDialog;

        #endregion

        #region Constructors

        public ProDialog(Window owner)
        {
            this.Owner = owner;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            InitializeComponent();
        }

        #endregion

        public static void Show(Window owner)
        {
            _ProDialog = new ProDialog(owner);
            _ProDialog.ShowDialog();
        }

        #region Event handlers

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _ProDialog.Close();
        }

        private void LearnMoreButton_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://www.vendor.example/app/pro");
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            var productKey = LimeLMProvider.Instance.LicenseInformation.ProductKey;
            BrowserHelper.OpenInDefaultBrowser($"https://store.vendor.example/products/app/licenses/{productKey}");
        }

        #endregion
    }
}
