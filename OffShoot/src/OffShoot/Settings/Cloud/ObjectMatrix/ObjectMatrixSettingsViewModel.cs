using Resources.Types;
using Localization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OffShoot.Settings.Cloud.ObjectMatrix
{
    /// <summary>
    /// Settings tab for Object Matrix buckets. Its buckets are stored under the "OBJECTMATRIX" key of the cloud
    /// integration setting, with icons and dialog texts from the Object Matrix resources.
    /// </summary>
    internal class ObjectMatrixSettingsViewModel : S3SettingsBaseViewModel
    {
        public ObjectMatrixSettingsViewModel(Window owner) : base(owner)
        {

        }

        public override S3ProviderType S3Provider { get { return S3ProviderType.OBJECTMATRIX; } }

        public override BitmapImage IconS3 { get { return UIDefines.DiskImageObjectMatrix; } }

        public override BitmapImage DiskImage { get { return UIDefines.DiskImageObjectMatrixSmall; } }

        protected override string AddBucketDialogTitle { get { return Localized.SettingsCloudDialogTitleObjectMatrix; } }

        protected override string AddBucketDialogDescription { get { return Localized.SettingsCloudDialogDescriptionObjectMatrix; } }

        protected override string AddBucketDialogAddressCueBanner { get { return Localized.SettingsCloudDialogAddressCueBannerObjectMatrix; } }
    }
}
