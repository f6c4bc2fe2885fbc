namespace OffShoot.Settings.Cloud
{
    /// <summary>
    /// Interaction logic for CloudSettingsView.xaml
    /// </summary>
    public partial class CloudSettingsView
    {
        /// <summary>
        /// Hosts two integration tabs, one for AWS S3 and one for generic S3.
        /// </summary>
        public CloudSettingsView()
        {
            InitializeComponent();
        }
    }
}
