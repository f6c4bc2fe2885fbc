/*
 * Holds a floating-licence lease from a TurboFloat server and turns the lease's feature values
 * into LicenseInformation. A constructor or Initialize stores the server address and port, creates
 * the TurboFloat object and attaches TurboFloat_LeaseChange. CheckLicense then checks for a lease,
 * reads the feature fields and dates, and asks the injected version callback whether this build
 * may run. Without a lease it requests one and invokes ShowLicenseError if that fails. Library
 * exceptions are turned into Error and ErrorDescription, and Finalize releases a held lease
 * through Cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using wyDay.TF;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    internal class TurboFloatManager: TurboManagerBase, ITurboFloat
    {
        /// <summary>
        /// These three fields are static, so every instance shares them: the latest constructor or
        /// Initialize call decides which TurboFloat object and which server all instances use.
        /// </summary>
        private static TurboFloat _turboFloat;
        private static string _address;
        private static ushort _port;

        /// <summary>
        /// Takes the address and port as separate values instead of one "address:port" string. It
        /// does not create LicenseInformation. With loadLocalLicense false no TurboFloat object is
        /// made, so lease calls use whatever object an earlier instance left in the static field.
        /// </summary>
        public TurboFloatManager(string server, ushort port, LicenseActivationMode licenseActivationMode, string appName, Func<VersionInformation, DateTime?, string[], Task<VersionInformation>> getAllowedVersionInformation, string limeLmGuid, ISettingsProvider settingsProvider, bool loadLocalLicense = true)
        {
            _address = server;
            _port = port;
            LicenseActivationMode = licenseActivationMode;
            _appName = appName;
            // An existing _server value wins; server is stored only when none was set before.
            if (_server == null)
            {
                _server = server;
            }
            _getAllowedVersionInformation = getAllowedVersionInformation;
            _limeLMGUID = limeLmGuid;
            _settingsProvider = settingsProvider;

            if (loadLocalLicense)
            {
                try
                {
                    _turboFloat = new TurboFloat(limeLmGuid, null);
                    _turboFloat.LeaseChange += TurboFloat_LeaseChange;
                }
                catch (TurboFloatException tfException)
                {
                    HandleTurboFloatException(tfException);
                }
            }
        }

        /// <summary>
        /// The licence controller builds the manager with its logger and passes the rest through
        /// <see cref="Initialize"/>: the TurboFloat server comes as "address:port" in apiServer.
        /// </summary>
        public TurboFloatManager(IAbstractLogger logger) : base(logger)
        {
        }

        public override void Initialize(LicenseActivationMode licenseType, string limeLMGUID, string currentAppName,
            Func<VersionInformation, DateTime?, string[], Task<VersionInformation>> allowedToRunFunc,
            bool remoteHLMFloatingEnabled = false, int daysBetweenChecks = 0, int graceDaysOnInetErr = 0,
            ISettingsProvider settingsProvider = null, string apiServer = null, string licenseFileLocation = null,
            bool assertUnitTestLogging = false)
        {
            // Splits at the last colon, so for "server:13" the separator is 6, _address becomes
            // "server" and _port becomes 13. With no colon the whole string is the address and the
            // port is 0. A port part that isn't a whole number from 0 to 65535 makes ushort.Parse
            // throw out of Initialize.
            var separator = (apiServer ?? string.Empty).LastIndexOf(':');
            _address = separator < 0 ? apiServer : apiServer.Substring(0, separator);
            _port = separator < 0 ? (ushort)0 : ushort.Parse(apiServer.Substring(separator + 1));
            LicenseActivationMode = licenseType;
            _appName = currentAppName;
            // Keeps an earlier _server and otherwise stores the unsplit "address:port" string.
            _server ??= apiServer;
            _getAllowedVersionInformation = allowedToRunFunc;
            _limeLMGUID = limeLMGUID;
            _settingsProvider = settingsProvider;
            // Created before the TurboFloat object so that HandleTurboFloatException has an object
            // to write a construction error into.
            LicenseInformation = new LicenseInformation();

            try
            {
                _turboFloat = new TurboFloat(limeLMGUID, null);
                _turboFloat.LeaseChange += TurboFloat_LeaseChange;
            }
            catch (TurboFloatException tfException)
            {
                HandleTurboFloatException(tfException);
            }
        }

        public override Task CheckLicense()
        {
            return CheckLicenseAndAcquireLease(true);
        }

        /// <summary>
        /// Releases the lease through Cleanup, which does nothing when HasLease reports no lease.
        /// </summary>
        public override Task Finalize()
        {
            return Cleanup();
        }

        public async Task RefreshLicense()
        {
            await CheckLicenseAndAcquireLease(true);
        }

        public async Task Cleanup()
        {
            if (await HasLease())
            {
                // This calls the library's static Cleanup, not the _turboFloat instance.
                TurboFloat.Cleanup();
            }
        }

        /// <summary>
        /// Runs the library's HasLease on the thread pool with a two-second token.
        /// </summary>
        public async Task<bool> HasLease()
        {
            using (var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    // The token only stops the delegate from starting. Once it is running, the
                    // call is awaited to the end whatever the time.
                    return await Task.Run(() => _turboFloat.HasLease(), cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    // A start cancelled after two seconds counts as having no lease.
                    return false;
                }
            }
        }

        /// <summary>
        /// With true, this reads a held lease or requests a new one. With false, as the
        /// lease-change handler and a failed request pass it, it only resets the state to
        /// UNLICENSED.
        /// </summary>
        private async Task CheckLicenseAndAcquireLease(bool tryAcquiringLease = true)
        {
            // The reset is written to the current LicenseInformation. On the lease path that
            // object is replaced just below, and the new one's state comes only from
            // ProcessLicenseFields.
            LicenseInformation.LicenseState = LicenseState.UNLICENSED;

            if (tryAcquiringLease)
            {
                if (await HasLease())
                {
                    // The fresh object also drops any Error and ErrorDescription left by an
                    // earlier failure.
                    LicenseInformation = new LicenseInformation();

                    await ProcessLicenseFields();

                    // INVALID comes from ProcessLicenseDates when a Validity value exists but
                    // ExpirationDate is empty. The version check is then skipped.
                    if (LicenseInformation.PaidUpdatesState == PaidUpdatesState.INVALID)
                    {
                        return;
                    }

                    // The callback gets the previous AllowedVersion, the UpdatesUntil date and the
                    // ClosedBeta tags, and its answer replaces AllowedVersion.
                    AllowedVersion = await _getAllowedVersionInformation(AllowedVersion, LicenseInformation.UpdatesUntil, LicenseInformation.ClosedBeta);
                    if (!AllowedVersion.RunningVersionAllowedToRun)
                    {
                        LicenseInformation.PaidUpdatesState = PaidUpdatesState.INCOMPATIBLE;
                        return;
                    }

                    // Once the build may run, the state is chosen as follows: updating to the
                    // latest version is allowed gives ACTIVE; if not, a parsed expiration date
                    // gives EXTEND; with neither, the result is PROJECT.
                    if (AllowedVersion.AllowedToUpdateToLatestVersion)
                    {
                        LicenseInformation.PaidUpdatesState = PaidUpdatesState.ACTIVE;
                    }
                    else if (LicenseInformation.ExpirationDate.HasValue)
                    {
                        LicenseInformation.PaidUpdatesState = PaidUpdatesState.EXTEND;
                    }
                    else
                    {
                        LicenseInformation.PaidUpdatesState = PaidUpdatesState.PROJECT;
                    }
                }
                else if (!await TryAcquiringLease(false))
                {
                    // A successful request does not read the fields here. The state stays
                    // UNLICENSED until a later check finds the lease.
                    ShowLicenseError.Invoke(null, null);
                }
            }
        }

        private async Task ProcessLicenseFields()
        {
            // Seats is the one field whose absence changes control flow. When it can't be read,
            // the dates are skipped and the licence is marked UNLICENSED.
            var seatsRetrieved = true;

            // Every field has its own try, so a missing or unreadable value falls back to a
            // default without stopping the other reads.
            await Task.Run(() =>
            {
                try
                {
                    LicenseInformation.Email = _turboFloat.GetFeatureValue("Email");
                }
                catch
                {
                    LicenseInformation.Email = string.Empty;
                }

                try
                {
                    LicenseInformation.FirstName = _turboFloat.GetFeatureValue("FirstName");
                }
                catch
                {
                    LicenseInformation.FirstName = string.Empty;
                }

                try
                {
                    LicenseInformation.LastName = _turboFloat.GetFeatureValue("LastName");
                }
                catch
                {
                    LicenseInformation.LastName = string.Empty;
                }

                try
                {
                    // int.Parse throws on a missing or non-numeric value, so -1 marks "unknown"
                    // for LicenseTypeId and Validity.
                    LicenseInformation.LicenseTypeId = int.Parse(_turboFloat.GetFeatureValue("LicenseTypeId"));
                }
                catch
                {
                    LicenseInformation.LicenseTypeId = -1;
                }

                try
                {
                    LicenseInformation.LicenseTypeDescription = _turboFloat.GetFeatureValue("LicenseTypeDescription");
                }
                catch
                {
                    LicenseInformation.LicenseTypeDescription = string.Empty;
                }

                try
                {
                    LicenseInformation.Seats = int.Parse(_turboFloat.GetFeatureValue("Seats"));
                }
                catch
                {
                    LicenseInformation.Seats = 0;
                    seatsRetrieved = false;
                }

                try
                {
                    LicenseInformation.UserMessage = _turboFloat.GetFeatureValue("UserMessage");
                }
                catch
                {
                    LicenseInformation.UserMessage = string.Empty;
                }

                try
                {
                    LicenseInformation.Validity = int.Parse(_turboFloat.GetFeatureValue("Validity"));
                }
                catch
                {
                    LicenseInformation.Validity = -1;
                }

                try
                {
                    // "a,b" gives ["a","b"]. An empty value gives one empty string, not an empty
                    // array.
                    LicenseInformation.ClosedBeta = _turboFloat.GetFeatureValue("ClosedBeta").Split(',');
                }
                catch
                {
                    LicenseInformation.ClosedBeta = new string[0];
                }

                try
                {
                    // bool.Parse accepts only "true" or "false" in any letter case. A value such
                    // as "1" throws and falls back to false.
                    LicenseInformation.Pro = bool.Parse(_turboFloat.GetFeatureValue("Pro"));
                }
                catch
                {
                    LicenseInformation.Pro = false;
                }

                try
                {
                    LicenseInformation.Windows = bool.Parse(_turboFloat.GetFeatureValue("Windows"));
                }
                catch
                {
                    LicenseInformation.Windows = false;
                }

                try
                {
                    LicenseInformation.FloatingLicense = bool.Parse(_turboFloat.GetFeatureValue("FloatingLicense"));
                }
                catch
                {
                    LicenseInformation.FloatingLicense = false;
                }

                try
                {
                    LicenseInformation.Salon = bool.Parse(_turboFloat.GetFeatureValue("Salon"));
                }
                catch
                {
                    LicenseInformation.Salon = false;
                }

                try
                {
                    LicenseInformation.Features = _turboFloat.GetFeatureValue("Features").Split(',');
                }
                catch
                {
                    LicenseInformation.Features = new string[0];
                }

                try
                {
                    LicenseInformation.ShowTeltaZaLogo = bool.Parse(_turboFloat.GetFeatureValue("ShowTeltaZaLogo"));
                }
                catch
                {
                    LicenseInformation.ShowTeltaZaLogo = false;
                }

                try
                {
                    LicenseInformation.ShowNorteTraLogo = bool.Parse(_turboFloat.GetFeatureValue("ShowNorteTraLogo"));
                }
                catch
                {
                    LicenseInformation.ShowNorteTraLogo = false;
                }

                try
                {
                    LicenseInformation.ShowIXDEFENLogo = bool.Parse(_turboFloat.GetFeatureValue("ShowIXDEFENLogo"));
                }
                catch
                {
                    LicenseInformation.ShowIXDEFENLogo = false;
                }
            });

            // Date processing needs the seat count to have been read.
            if (seatsRetrieved)
            {
                ProcessLicenseDates();
            }
            else
            {
                LicenseInformation.LicenseState = LicenseState.UNLICENSED;
            }
        }

        /// <summary>
        /// Sets LicenseState from ExpirationDate and Validity, then reads UpdatesUntil for licences
        /// that are not UNLICENSED.
        /// </summary>
        private void ProcessLicenseDates()
        {
            string expirationDate = null;
            var expirationDateParsed = false;

            try
            {
                expirationDate = _turboFloat.GetFeatureValue("ExpirationDate");
            }
            catch
            {
            }

            // With no expiration date, a Validity of 0 or more marks the updates state INVALID. A
            // Validity of -1, which means the field was missing or unreadable, counts as a licence
            // without an end date and is LICENSED.
            if (string.IsNullOrEmpty(expirationDate))
            {
                if (LicenseInformation.Validity > -1)
                {
                    LicenseInformation.PaidUpdatesState = PaidUpdatesState.INVALID;
                }
                else
                {
                    LicenseInformation.LicenseState = LicenseState.LICENSED;
                }
            }
            else
            {
                try
                {
                    // DateTime.Parse uses the current culture. If it fails, both ExpirationDate
                    // and LicenseState keep the values they had.
                    LicenseInformation.ExpirationDate = DateTime.Parse(expirationDate);
                    expirationDateParsed = true;
                }
                catch
                {
                }

                if (expirationDateParsed)
                {
                    // The library gets the raw string, not the parsed DateTime. LICENSED or
                    // LICENSEEXPIRED follows from its answer.
                    if (_turboFloat.IsDateValid(expirationDate, TF_DateCheckFlags.TF_HAS_NOT_EXPIRED))
                    {
                        LicenseInformation.LicenseState = LicenseState.LICENSED;
                    }
                    else
                    {
                        LicenseInformation.LicenseState = LicenseState.LICENSEEXPIRED;
                    }
                }
            }

            // Licences left UNLICENSED keep the UpdatesUntil value they already had.
            if (LicenseInformation.LicenseState == LicenseState.UNLICENSED)
            {
                return;
            }

            string updatesUntil = null;

            try
            {
                updatesUntil = _turboFloat.GetFeatureValue("UpdatesUntil");
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(updatesUntil))
            {
                // An empty UpdatesUntil is stored as null and handed on to the version callback.
                LicenseInformation.UpdatesUntil = null;
                return;
            }

            // An unparseable date leaves UpdatesUntil unchanged.
            try
            {
                LicenseInformation.UpdatesUntil = DateTime.Parse(updatesUntil);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every caller in this class passes false, so requests here go without the HTTPS flag.
        /// </summary>
        private async Task<bool> TryAcquiringLease(bool useHttps)
        {
            var flags = TF_Flags.TF_SYSTEM;
            if (useHttps)
            {
                flags |= TF_Flags.TF_REQUEST_OVER_HTTPS;
            }

            var leaseAcquired = false;

            try
            {
                // The server must be saved before RequestLease, and the two steps run one after
                // the other on the thread pool. Only TurboFloatException is caught; other
                // exceptions reach the caller.
                await Task.Run(() => _turboFloat.SaveServer(_address, _port, flags));
                await Task.Run(() => _turboFloat.RequestLease());
                leaseAcquired = true;
            }
            catch (TurboFloatException tfException)
            {
                HandleTurboFloatException(tfException);
            }

            // After a failed request the state is reset to UNLICENSED through the non-acquiring
            // path, while the error stays as HandleTurboFloatException recorded it.
            if (!leaseAcquired)
            {
                await CheckLicenseAndAcquireLease(false);
            }

            return leaseAcquired;
        }

        /// <summary>
        /// The handler is async void, so callers of the library event do not wait for the re-check.
        /// The previous state is saved so that only a real change raises the event below.
        /// </summary>
        private async void TurboFloat_LeaseChange(object sender, StatusArgs e)
        {
            var previousLicenseState = LicenseInformation.LicenseState;

            switch (e.Status)
            {
                case TF_LeaseStatus.TF_CB_EXPIRED:
                    LicenseInformation.Error = LicenseError.LEASE_EXPIRED;
                    LicenseInformation.ErrorDescription = Localized.LicenseErrorLeaseExpiredError;
                    // An expired lease records a localized LEASE_EXPIRED error and resets the
                    // state to UNLICENSED without requesting a new lease.
                    await CheckLicenseAndAcquireLease(false);
                    break;

                case TF_LeaseStatus.TF_CB_EXPIRED_INET:
                    LicenseInformation.Error = LicenseError.SERVER_ERROR;
                    // The message shows the saved server address and port.
                    LicenseInformation.ErrorDescription = string.Format(Localized.LicenseErrorServerError, _address, _port);
                    await CheckLicenseAndAcquireLease(false);
                    break;

                case TF_LeaseStatus.TF_CB_LEASE_DROPPED:
                    // A dropped lease only resets the state and records no error.
                    await CheckLicenseAndAcquireLease(false);
                    break;

                default:
                    // Any other status raises the event here whether or not the state changed, and
                    // raises it again below if it did.
                    LicenseInformation.LicenseState = LicenseState.UNLICENSED;
                    OnLicenseChangedEvent();
                    break;
            }

            if (previousLicenseState != LicenseInformation.LicenseState)
            {
                OnLicenseChangedEvent();
            }
        }

        /// <summary>
        /// Fills Error and ErrorDescription only and leaves LicenseState unchanged.
        /// NoFreeLeasesException is checked first and returns early with a message naming the app.
        /// </summary>
        private void HandleTurboFloatException(TurboFloatException e)
        {
            if (e is NoFreeLeasesException)
            {
                LicenseInformation.Error = LicenseError.NO_LEASES_LEFT;
                LicenseInformation.ErrorDescription = string.Format(Localized.LicenseErrorNoLeasesLeft, _appName);
                return;
            }

            // LIME_ERROR is the default. InternetException overrides it with SERVER_ERROR and the
            // server message, while any other exception keeps LIME_ERROR and uses the library's
            // own message text.
            LicenseInformation.Error = LicenseError.LIME_ERROR;
            if (e is InternetException)
            {
                LicenseInformation.Error = LicenseError.SERVER_ERROR;
                LicenseInformation.ErrorDescription = string.Format(Localized.LicenseErrorServerError, _address, _port);
            }
            else
            {
                LicenseInformation.ErrorDescription = e.Message;
            }
        }
    }
}
