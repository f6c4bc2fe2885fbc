/*
 * Connects the shared S3 settings tab to a generic S3-compatible provider. S3Provider returns
 * GENERIC, so its buckets are kept under the settings key "CloudIntegrationGENERIC", apart from
 * other providers. The icons and add-bucket dialog texts come from the generic resource and
 * localization entries.
 */
using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.Generic
{
    internal class GenericS3SettingsViewModel : S3SettingsBaseViewModel
    {
        public GenericS3SettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.GENERIC; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageGenericS3; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageGenericS3Small; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleGeneric; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionGeneric; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerGeneric; } }
    }
}
