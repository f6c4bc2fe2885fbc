using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.BackBlaze
{
    /// <summary>
    /// Settings tab for Backblaze buckets. Its buckets are stored under the "BACKBLAZE" key of the cloud
    /// integration setting, with icons and dialog texts from the Backblaze resources.
    /// </summary>
    internal class BackBlazeSettingsViewModel : S3SettingsBaseViewModel
    {
        public BackBlazeSettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.BACKBLAZE; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageBackblaze; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageBackblazeSmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleBackblaze; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionBackblaze; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerBackblaze; } }
    }
}
