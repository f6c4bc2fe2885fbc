/*
 * Shows a modal upgrade prompt whose buttons open web pages or close it. Show builds the dialog
 * for the window holding the given element, or for the application's main window when no element
 * is given. It keeps that instance in a shared static field and blocks on ShowDialog. Closing goes
 * through that field and then clears it.
 */
using System.Windows;
using System.Windows.Controls;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.Utilities.Browser;

namespace OffShoot.Dialogs
{
    public partial class ProDialog : Window
    {

        /// <summary>
        /// Holds the instance last opened by Show; CloseDialog falls back to the current instance
        /// when this is null.
        /// </summary>
        private static ProDialog _ProDialog;

        public ProDialog(Window owner)
        {
            DialogHelper.SetStartupLocation(this, owner);
            InitializeComponent();
        }

        public static void Show(DependencyObject owner)
        {
            _ProDialog = new ProDialog(owner != null ? Window.GetWindow(owner) : Application.Current?.MainWindow);
            _ProDialog.ShowDialog();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            CloseDialog();
        }

        private void LearnMoreButton_Click(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenInDefaultBrowser("https://vendor.example/app/offshoot/pro");
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            // The store address ends with the current license's product key.
            BrowserHelper.OpenInDefaultBrowser("https://store.vendor.example/products/app/licenses/" + LicenseController.Instance.LicenseInformation.ProductKey);
        }

        private void CloseDialog()
        {
            if (_ProDialog == null)
            {
                _ProDialog = this;
            }
            _ProDialog.Close();
            _ProDialog = null;
        }

    }
}
