/*
 * Code-behind for the add-location dialog that keeps a password box and the view model's Secret in
 * step by hand, since PasswordBox.Password cannot be data-bound. The DataContext is reached
 * through dynamic, so Secret is looked up at runtime.
 */
using System.Windows;
using System.Windows.Controls;

namespace OffShoot.Settings.Cloud
{
    /// <summary>
    /// Interaction logic for AddCloudLocationDialog.xaml
    /// </summary>
    public partial class AddCloudLocationDialog
    {
        public AddCloudLocationDialog()
        {
            InitializeComponent();
            DataContextChanged += AddCloudLocationDialog_DataContextChanged;
        }

        private void AddCloudLocationDialog_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The event also fires when the DataContext is cleared, so there may be no object to
            // read Secret from.
            if(DataContext!=null)
                pwbSecret.Password = ((dynamic)(DataContext)).Secret;
        }

        private void PasswordBox_SecretChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
                ((dynamic)(DataContext)).Secret = ((PasswordBox) sender).Password;
        }
    }
}
