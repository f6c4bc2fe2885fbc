using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.Seagate
{
    /// <summary>
    /// Settings tab for Seagate buckets. Its buckets are stored under the "SEAGATE" key of the cloud
    /// integration setting, with icons and dialog texts from the Seagate resources.
    /// </summary>
    internal class SeagateSettingsViewModel : S3SettingsBaseViewModel
    {
        public SeagateSettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.SEAGATE; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageSeagate; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageSeagateSmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleSeagate; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionSeagate; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerGeneric; } }
    }
}
