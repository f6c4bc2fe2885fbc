using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using Resources;
using Resources.Types;

namespace OffShootSettings
{
    /// <summary>
    /// Licence and update members. The licence members read the state of LicenseController.Instance; nothing sets
    /// them by hand, so they always tell what the licence check found.
    /// </summary>
    public partial class SettingProvider
    {
        #region License

        /// <summary>
        /// True once <see cref="SetupLicenseController"/> has run.
        /// </summary>
        public bool LicenseControllerInitialized { get; private set; }

        /// <summary>
        /// The licence-manager (HLM) API: the License setting's HedgeLicenseManager server when it holds an http(s)
        /// address, else none (null), and then no licence-manager call leaves this machine.
        /// </summary>
        private string LicenseManagerServer
        {
            get
            {
                var server = GetValue<string>("LicenseHedgeLicenseManager");
                return Uri.TryCreate(server, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    ? server.TrimEnd('/')
                    : null;
            }
        }

        public string API_LICENSE_MANAGER_TOKENS => LicenseManagerServer == null ? null : LicenseManagerServer + "/tokens";

        public string API_LICENSE_MANAGER_LICENSES => LicenseManagerServer == null ? null : LicenseManagerServer + "/licenses";

        public LicenseState LicenseState => LicenseController.Instance.LicenseInformation.LicenseState;

        public SoftActivationState SoftActivationState => LicenseController.Instance.LicenseInformation.SoftActivationState;

        public PaidUpdatesState PaidUpdatesState => LicenseController.Instance.LicenseInformation.PaidUpdatesState;

        public bool InTrial => LicenseState.In(LicenseState.TRIAL, LicenseState.TRIALEXTENDED);

        public int TrialDaysLeft => InTrial ? LicenseController.Instance.LicenseInformation.TrialDaysLeft : 0;

        /// <summary>
        /// A licensed Pro licence.
        /// </summary>
        public bool IsProLicence => LicenseState == LicenseState.LICENSED && LicenseController.Instance.LicenseInformation.Pro;

        /// <summary>
        /// Pro options are open to a Pro licence and during a trial.
        /// </summary>
        public bool AllowProOption => IsProLicence || InTrial;

        /// <summary>
        /// Without a licence or trial, transfers are limited to 1 GB.
        /// </summary>
        public bool IsOneGBMode => !LicenseController.Instance.LicenseInformation.IsTrialOrLicensed;

        public LicenseType LicenseType => IsProLicence ? LicenseType.PRO : LicenseType.NORMAL;

        /// <summary>
        /// Starts the licence controller: remote activation of this product through the licence library, the allowed
        /// versions from the update controller, the API server of the License setting.
        /// </summary>
        public void SetupLicenseController()
        {
            LicenseController.Instance.Initialize(
                LicenseActivationMode.REMOTE,
                Constants.LIMELM_GUID,
                Settings.SettingProvider.APPLICATION_NAME,
                UpdateController.Instance.GetAllowedVersionInformation,
                false,
                0,
                0,
                null,
                GetValue<string>("LicenseApiServer"),
                OffShootApplicationDataFolder,
                false);

            LicenseControllerInitialized = true;
            UpdateLicenseDependantProperties();
        }

        /// <summary>
        /// Tells the listeners that the licence members may have changed (after a licence check).
        /// </summary>
        public void UpdateLicenseDependantProperties()
        {
            OnPropertyChanged(nameof(LicenseState));
            OnPropertyChanged(nameof(SoftActivationState));
            OnPropertyChanged(nameof(PaidUpdatesState));
            OnPropertyChanged(nameof(InTrial));
            OnPropertyChanged(nameof(TrialDaysLeft));
            OnPropertyChanged(nameof(IsProLicence));
            OnPropertyChanged(nameof(AllowProOption));
            OnPropertyChanged(nameof(IsOneGBMode));
            OnPropertyChanged(nameof(LicenseType));
        }

        #endregion

        #region Updates

        private int _availableUpdatesCount;

        /// <summary>
        /// How many newer versions the last update check found.
        /// </summary>
        public int AvailableUpdatesCount
        {
            get => _availableUpdatesCount;
            set
            {
                if (_availableUpdatesCount == value)
                    return;

                _availableUpdatesCount = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Points the update controller at the list of versions: the AlternativeUpdateLocation setting (a URL, file URL
        /// or path) when set, else the release or beta appcast; betas are offered when BetaUpdatesEnabled is set.
        /// The app's icon is passed for the update window; here the controller opens the download page instead.
        /// </summary>
        public void SetupUpdateController(object appIcon)
        {
            var betaUpdates = GetValue<bool>("BetaUpdatesEnabled");
            var versionsLocation = GetValue<string>("AlternativeUpdateLocation");
            if (string.IsNullOrEmpty(versionsLocation))
                versionsLocation = betaUpdates ? Constants.SPARKLE_APPCAST_BETA : Constants.SPARKLE_APPCAST;

            UpdateController.Instance.Initialize(versionsLocation, ApplicationInfo.ApplicationVersion, betaUpdates);
        }

        #endregion
    }
}
