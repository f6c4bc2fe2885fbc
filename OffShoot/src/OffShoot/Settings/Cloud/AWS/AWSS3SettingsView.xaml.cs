/*
 * Connects the shared S3 settings tab to AWS. It reports the AWS provider type, so its buckets are
 * stored under the settings key "CloudIntegrationAWS". It also supplies the AWS icons and the
 * localized title, description and address hint for the add-bucket dialog.
 */
using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.AWS
{
    internal class AWSS3SettingsViewModel : S3SettingsBaseViewModel
    {
        public AWSS3SettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.AWS; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageAWS; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageAWSSmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleAWS; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionAWS; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerAWS; } }
    }
}
