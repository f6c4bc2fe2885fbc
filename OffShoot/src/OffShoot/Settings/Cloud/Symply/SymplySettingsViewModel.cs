using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.Symply
{
    /// <summary>
    /// Settings tab for Symply buckets. Its buckets are stored under the "SYMPLY" key of the cloud
    /// integration setting, with icons and dialog texts from the Symply resources.
    /// </summary>
    internal class SymplySettingsViewModel : S3SettingsBaseViewModel
    {
        public SymplySettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.SYMPLY; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageSymply; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageSymplySmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleSymply; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionSymply; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerSymply; } }
    }
}
