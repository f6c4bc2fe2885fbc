using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.Storj
{
    /// <summary>
    /// Settings tab for Storj buckets. Its buckets are stored under the "STORJ" key of the cloud
    /// integration setting, with icons and dialog texts from the Storj resources.
    /// </summary>
    internal class StorjSettingsViewModel : S3SettingsBaseViewModel
    {
        public StorjSettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.STORJ; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageStorj; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageStorjSmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleStorj; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionStorj; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerStorj; } }
    }
}
