/*
 * Backs a dialog that collects an S3 address, location, access key, secret, optional path and
 * label, either for a new location or prefilled from an existing LocalS3Bucket. Each
 * required-field setter reruns checkValidForm, which raises ValidForm only when all four required
 * strings are non-empty. OK runs ConnectBucket, which builds a client through S3ClientProvider and
 * maps its CheckConnection status to a localized ConnectionErrorMessage. On success a trimmed
 * LocalS3Bucket is placed in the dialog service's DialogCallbackResult and DialogResult is set to
 * true. Cancel clears that result and sets DialogResult to false.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using HedgeDialogComponent;
using IBusinessLogic.Entities.Storage;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.S3Controller.Client;

namespace OffShoot.Settings.Cloud
{
    public class AddCloudLocationViewModel:INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the open dialog and the slot for its result; OK and Cancel both write to it.
        /// </summary>
        private readonly DialogServiceComponent _dialogService;
        
        private string _connectionErrorMessage;
        private bool _validForm;

        public event PropertyChangedEventHandler PropertyChanged;
        
        public BitmapImage Logo { get; }
        public string Title { get; }
        public string Description { get; }
        public string AddressCueBanner { get; }

        /// <summary>
        /// Only the bucket constructor sets this, so a new location passes null as the id of the
        /// bucket it creates.
        /// </summary>
        private readonly string _id;
        private string _address;
        private string _location;
        private string _accessKey;
        private string _secret;
        private string _optionalPath;
        public ICommand OkClick { get; set; }
        public ICommand CancelClick { get; set; }

        /// <summary>
        /// The other constructor runs first, so the commands exist and ValidForm is false before
        /// the bucket is copied. The four required values are written straight into fields and skip
        /// checkValidForm, so ValidForm stays false until one of their setters runs.
        /// </summary>
        public AddCloudLocationViewModel(LocalS3Bucket bucket, BitmapImage logo, string title, string description, string addressCueBanner, DialogServiceComponent dialogService) : this(logo, title, description, addressCueBanner, dialogService)
        {
            _id = bucket.Id;
            _address = bucket.Address;
            _location = bucket.Location;
            _accessKey = bucket.AccessKey;
            _secret = bucket.Secret;
            OptionalPath = bucket.OptionalPath;
            Label = bucket.Label;
        }

        /// <summary>
        /// Starts hidden; only a failed OK makes it visible.
        /// </summary>
        private Visibility _showConnectionError = Visibility.Collapsed;
        public AddCloudLocationViewModel(BitmapImage logo, string title, string description, string addressCueBanner, DialogServiceComponent dialogService)
        {
            Logo = logo;
            Title = title;
            Description = description;
            AddressCueBanner = addressCueBanner;
            _dialogService = dialogService;
            
            // Goes through the setter so that listeners are notified of the initial false.
            ValidForm = false;

            OkClick = new RelayCommand(OKCloseDialog);
            CancelClick = new RelayCommand(CancelCloseDialog);
        }

        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                checkValidForm();
            }
        }

        public string Location
        {
            get { return _location; }
            set
            {
                _location = value;
                checkValidForm();
            }
        }

        public string AccessKey
        {
            get { return _accessKey; }
            set
            {
                _accessKey = value;
                checkValidForm();
            }
        }

        public string Secret
        {
            get { return _secret; }
            set
            {
                _secret = value;
                checkValidForm();
            }
        }

        /// <summary>
        /// Empty or whitespace-only input is stored as null, e.g. "   " becomes null, so
        /// OKCloseDialog's OptionalPath?.Trim() passes null on.
        /// </summary>
        public string OptionalPath
        {
            get { return _optionalPath; }
            set { _optionalPath = string.IsNullOrWhiteSpace(value) ? null : value; }
        }

        /// <summary>
        /// Label and OptionalPath are optional and never affect ValidForm.
        /// </summary>
        public string Label { get; set; }

        public Visibility ShowConnectionError
        {
            get { return _showConnectionError; }
            set
            {
                _showConnectionError = value;
                OnPropertyChanged("ShowConnectionError");
            }
        }

        public bool ValidForm
        {
            get
            {
                return _validForm;
            }
            set
            {
                _validForm = value;
                OnPropertyChanged("ValidForm");
            }
        }

        /// <summary>
        /// Empty here means null or "", so a single space counts as filled and later trims to an
        /// empty string in OKCloseDialog.
        /// </summary>
        private void checkValidForm()
        {
            if (string.IsNullOrEmpty(_address)
                || string.IsNullOrEmpty(_location)
                || string.IsNullOrEmpty(_accessKey)
                || string.IsNullOrEmpty(_secret))
            {
                ValidForm = false;
                return;
            }

            ValidForm = true;
        }

        /// <summary>
        /// Returns true only for ConnectionStatus.OK. Every other outcome sets a localized
        /// ConnectionErrorMessage.
        /// </summary>
        private bool ConnectBucket()
        {
            // ValidForm is dropped while the check runs. After a completed check it stays false
            // until a required field's setter recomputes it; only the null-client path below sets
            // it back to true.
            ValidForm = false;
            // Uses the values as typed. Trimming happens only when OKCloseDialog builds the
            // bucket.
            var s3Client = S3ClientProvider.GetS3Client(Address, Location, AccessKey, Secret);
            // A null client means no client could be built from these inputs, and that is reported
            // as an invalid URL.
            if (s3Client != null)
            {
                var connectionSuccess = false;
                var result = s3Client.CheckConnection();

                switch (result)
                {
                    case ConnectionStatus.OK:
                        connectionSuccess = true;
                        break;
                    // A timeout is shown to the user as an unknown address.
                    case ConnectionStatus.TIMEOUT:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorAddressNotKnown;
                        break;
                    case ConnectionStatus.BUCKET_DOES_NOT_EXIST:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorBucketNotExist;
                        break;
                    case ConnectionStatus.WRONG_ACCESSKEY:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorWrongAccessKey;
                        break;
                    case ConnectionStatus.WRONG_SECRETKEY:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorWrongSecretKey;
                        break;
                    case ConnectionStatus.NO_READ_PERMISSION:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorNoReadPermission;
                        break;
                    case ConnectionStatus.NO_WRITE_PERMISSION:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorNoWritePermission;
                        break;
                    case ConnectionStatus.NO_READ_WRITE_PERMISSION:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorNoReadWritePermission;
                        break;
                    // Covers any status not listed above.
                    default:
                        ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorUnknown;
                        break;
                }

                return connectionSuccess;
            }
            ConnectionErrorMessage = Localization.Localized.SettingsCloudAddErrorInvalidURL;
            ValidForm = true;
            return false;
        }

        public string ConnectionErrorMessage        {
            get { return _connectionErrorMessage; }
            set
            {
                _connectionErrorMessage = value;
                OnPropertyChanged("ConnectionErrorMessage");
            }
        }
        private void OKCloseDialog()
        {
            if (ConnectBucket())
            {
                // An empty label becomes null so the stored bucket has no label. A label of spaces
                // passes this test and trims to an empty string.
                if (string.IsNullOrEmpty(Label))
                {
                    Label = null;
                }

                // The required fields are trimmed without null checks, which relies on
                // ConnectBucket having returned true.
                _dialogService.DialogCallbackResult = new LocalS3Bucket(_id, Address.Trim(), Location.Trim(), OptionalPath?.Trim(), Label?.Trim(), AccessKey.Trim(), Secret.Trim());
                // The caller reads the new bucket from DialogCallbackResult once it sees a true
                // result.
                _dialogService.Dialog.DialogResult = true;
            }
            else
            {
                // ConnectBucket has already set the error text; this line only reveals it.
                ShowConnectionError = Visibility.Visible;
            }
        }

        private void CancelCloseDialog()
        {
            // A null result tells the caller that nothing was added.
            _dialogService.DialogCallbackResult = null;
            _dialogService.Dialog.DialogResult = false;
        }
        
        /// <summary>
        /// Every caller here passes the name explicitly, so CallerMemberName is not relied on.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
