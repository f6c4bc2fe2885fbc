/*
 * Drives a settings tab that lists one S3 provider's bucket locations and lets the user add, edit,
 * remove and reconnect them. Subclasses supply only the provider type, the icons and the
 * add-bucket dialog texts. The bucket list is kept as JSON in SettingProvider under
 * "CloudIntegration" plus the provider name, while access keys and secrets are held by
 * CredentialsHelper under each bucket's Id, so every change writes to both stores. After a change
 * the list is reloaded from settings through GetS3Buckets, which also starts new connection
 * checks.
 */
using BusinessLogic.Engine;
using HedgeDialogComponent;
using OffShootSettings;
using Resources.Types;
using IBusinessLogic.Entities.Storage;
using Localization;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.Credentials;

namespace OffShoot.Settings.Cloud
{
    internal abstract class S3SettingsBaseViewModel : SettingsTabBaseViewModel
    {
        public abstract S3ProviderType S3Provider { get; }
        public abstract BitmapImage IconS3 { get; }
        public abstract BitmapImage DiskImage { get; }
        protected abstract string AddBucketDialogTitle { get; }
        protected abstract string AddBucketDialogDescription { get; }
        protected abstract string AddBucketDialogAddressCueBanner { get; }

        public S3SettingsBaseViewModel(Window owner) : base()
        {
            Owner = owner;
            LearnMoreClick = new RelayCommand(OpenInfo);
            AddLocationClick = new RelayCommand(AddLocation);
            EditLocationClick = new RelayCommand(EditLocation);
            RemoveLocationClick = new RelayCommand(RemoveLocation);
            ReconnectLocationClick = new RelayCommand(ReconnectLocation);

            // Without AllowProOption, which comes from the base tab, nothing is read from settings
            // and CloudLocations stays the empty list set at its field.
            if (AllowProOption)
            {
                GetS3Buckets();
            }
        }

        #region Commands

        public System.Windows.Input.ICommand LearnMoreClick { get; set; }
        public System.Windows.Input.ICommand AddLocationClick { get; set; }
        public System.Windows.Input.ICommand EditLocationClick { get; set; }
        public System.Windows.Input.ICommand RemoveLocationClick { get; set; }
        public System.Windows.Input.ICommand ReconnectLocationClick { get; set; }

        #endregion

        #region Properties

        private Window _owner;
        public Window Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        /// <summary>
        /// A plain List raises no change events of its own, so the view only sees a new set of
        /// buckets when the whole list is reassigned through the setter, as GetS3Buckets does.
        /// </summary>
        private List<LocalS3BucketViewModel> _cloudLocations = new List<LocalS3BucketViewModel>();
        public List<LocalS3BucketViewModel> CloudLocations
        {
            get { return _cloudLocations; }

            set
            {
                _cloudLocations = value;
                OnPropertyChanged("CloudLocations");
            }
        }

        /// <summary>
        /// Example: for the AWS provider this returns "AWS", which gives the settings key
        /// "CloudIntegrationAWS" used by loading, saving and removal.
        /// </summary>
        public string IntegrationName
        {
            get
            {
                return this.S3Provider.ToString();
            }
        }


        public BitmapImage ProIcon
        {
            get { return UIDefines.ProIcon; }
        }

        #endregion

        #region Methods

        async private void GetS3Buckets()
        {
            // When deserialization gives null, CloudLocations keeps the list it already held and
            // no connection checks start.
            var cloudLocations = JsonConvert.DeserializeObject<List<LocalS3BucketViewModel>>(SettingProvider.Instance.GetValue<string>("CloudIntegration" + this.IntegrationName));
            if (cloudLocations != null)
            {
                CloudLocations = cloudLocations;
                // The checks run on pool threads and are not awaited, so this method returns
                // before any result arrives. Each bucket's error marker is hidden first and shown
                // again only if the check does not return OK.
                Parallel.ForEach(cloudLocations, async bucket =>
                {
                    _ = Task.Run(async () =>
                    {
                        bucket.ConnectionError = Visibility.Collapsed;
                        if (await ConnectBucket(bucket) != ConnectionStatus.OK)
                        {
                            bucket.ConnectionError = Visibility.Visible;
                        }
                    });
                });
            }
        }

        private void OpenInfo()
        {
            BrowserHelper.OpenInDefaultBrowser("https://www.vendor.example/app/offshoot/docs");
        }

        private void AddLocation()
        {
            ShowBucketLocationDialog(null);
        }

        private void EditLocation()
        {
            ShowBucketLocationDialog(this._selectedBucket);
        }

        /// <summary>
        /// Builds the dialog arguments in one of two shapes: four values for a new bucket, or, when
        /// editing, the same four with the bucket itself placed first. Add passes null here.
        /// </summary>
        protected void ShowBucketLocationDialog(LocalS3BucketViewModel selectedBucket)
        {
            IDialogServiceComponent dialogService = new DialogServiceComponent();
            dialogService.RegisterDialog<AddCloudLocationDialog, AddCloudLocationViewModel>();

            var parameters = new object[] { IconS3, AddBucketDialogTitle, AddBucketDialogDescription, AddBucketDialogAddressCueBanner };

            if (selectedBucket != null)
            {
                // Stored credentials are copied onto the bucket being edited so the dialog opens
                // with its access key and secret filled in.
                CredentialsHelper.GetCredentials(selectedBucket.Id, out string accessKey, out string secret);
                selectedBucket.AccessKey = accessKey;
                selectedBucket.Secret = secret;
                parameters = new object[] { selectedBucket, IconS3, AddBucketDialogTitle, AddBucketDialogDescription, AddBucketDialogAddressCueBanner };
            }

            dialogService.ShowDialog<AddCloudLocationViewModel>((result) =>
            {
                // A null result means the dialog was cancelled and nothing changes. Otherwise the
                // bucket is saved first and then the list is reloaded and the engine refreshed, so
                // both read the saved entry.
                if (result != null)
                {
                    SaveS3Bucket(result as IBusinessLogic.Entities.Storage.LocalS3Bucket, this.S3Provider);
                    GetS3Buckets();
                    LANRINIAEngineProvider.Instance.UpdateS3Buckets();
                }
            }, null, null, this.Owner, parameters);
        }

        /// <summary>
        /// Merges one bucket into the stored list by Id: an entry with the same Id is replaced in
        /// place, otherwise the bucket is appended. If the stored JSON is missing or fails to
        /// parse, the merge starts from an empty list, so the written value then holds only this
        /// bucket.
        /// </summary>
        private void SaveS3Bucket(IBusinessLogic.Entities.Storage.LocalS3Bucket bucketToSave, S3ProviderType s3Provider)
        {
            bucketToSave.S3Provider = this.S3Provider;
            string bucketsJson = SettingProvider.Instance.GetValue<string>("CloudIntegration" + this.IntegrationName);
            List<IBusinessLogic.Entities.Storage.LocalS3Bucket> runningS3Buckets = new List<IBusinessLogic.Entities.Storage.LocalS3Bucket>();
            try
            {
                runningS3Buckets = JsonConvert.DeserializeObject<List<IBusinessLogic.Entities.Storage.LocalS3Bucket>>(bucketsJson) ?? new List<IBusinessLogic.Entities.Storage.LocalS3Bucket>();
            }
            catch { }

            var index = runningS3Buckets.FindIndex(bucket => bucket.Id == bucketToSave.Id);
            if (index == -1)
            {
                runningS3Buckets.Add(bucketToSave);
            }
            else
            {
                runningS3Buckets[index] = bucketToSave;
            }

            SettingProvider.Instance.SetValue("CloudIntegration" + this.IntegrationName, JsonConvert.SerializeObject(runningS3Buckets));
            // Credentials are stored under the same Id as the list entry, which is how
            // ConnectBucket finds them later.
            CredentialsHelper.SetCredentials(bucketToSave.Id, bucketToSave.AccessKey, bucketToSave.Secret, false);
        }

        private LocalS3BucketViewModel _selectedBucket;
        public LocalS3BucketViewModel SelectedBucket
        {
            get
            {
                return _selectedBucket;
            }
            set
            {
                if (_selectedBucket == value)
                {
                    return;
                }
                _selectedBucket = value;
                // Any new value, including null, shows the remove button, so code that clears the
                // selection has to collapse it afterwards, as RemoveLocation does.
                ShowRemoveButton = Visibility.Visible;
                OnPropertyChanged("SelectedBucket");
            }
        }

        public System.Windows.Visibility ShowRemoveButton
        {
            get => _showRemoveButton;
            set
            {
                _showRemoveButton = value;
                OnPropertyChanged("ShowRemoveButton");
            }
        }

        private System.Windows.Visibility _showRemoveButton = Visibility.Collapsed;

        /// <summary>
        /// Order matters here. The Id for credential removal is read before SelectedBucket is
        /// cleared, and the button is collapsed after the clear because the setter shows it. The
        /// edited CloudLocations itself is serialized, then reloaded into a fresh list so the view
        /// updates.
        /// </summary>
        async private void RemoveLocation()
        {
            CloudLocations.Remove(_selectedBucket);
            SettingProvider.Instance.SetValue("CloudIntegration" + this.IntegrationName, JsonConvert.SerializeObject(CloudLocations));
            CredentialsHelper.RemoveCredentials(_selectedBucket.Id);
            SelectedBucket = null;
            ShowRemoveButton = Visibility.Collapsed;
            GetS3Buckets();
            _ = Task.Run(async () => LANRINIAEngineProvider.Instance.UpdateS3Buckets());
        }

        /// <summary>
        /// Clears the error marker only on success; a failed check leaves the marker as it was.
        /// </summary>
        async private void ReconnectLocation()
        {
            if (await ConnectBucket(_selectedBucket) == ConnectionStatus.OK)
            {
                _selectedBucket.ConnectionError = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Credentials are read from the store on every call, so a freshly edited secret is used.
        /// The method contains no await, so the check runs on the calling thread and the task is
        /// already complete when it is returned.
        /// </summary>
        async private Task<ConnectionStatus> ConnectBucket(LocalS3BucketViewModel localBucket)
        {
            CredentialsHelper.GetCredentials(localBucket.Id, out string accessKey, out string secret);
            var connectionStatus = S3ClientProvider.GetS3Client(localBucket.Address, localBucket.Location, accessKey, secret, localBucket.UsePathStyle, localBucket.Region).CheckConnection();
            return connectionStatus;
        }

        #endregion
    }
}
