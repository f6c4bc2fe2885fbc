using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.Amove
{
    /// <summary>
    /// Settings tab for Amove buckets. Its buckets are stored under the "AMOVE" key of the cloud
    /// integration setting, with icons and dialog texts from the Amove resources.
    /// </summary>
    internal class AmoveSettingsViewModel : S3SettingsBaseViewModel
    {
        public AmoveSettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.AMOVE; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageAmove; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageAmoveSmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleAmove; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionAmove; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerAmove; } }
    }
}
