using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.Wasabi
{
    /// <summary>
    /// Settings tab for Wasabi buckets. Its buckets are stored under the "WASABI" key of the cloud
    /// integration setting, with icons and dialog texts from the Wasabi resources.
    /// </summary>
    internal class WasabiSettingsViewModel : S3SettingsBaseViewModel
    {
        public WasabiSettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.WASABI; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageWasabi; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageWasabiSmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleWasabi; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionWasabi; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerWasabi; } }
    }
}
