/*
 * Runs a modal onboarding dialog that shows one slide of a local HTML page in WebView2 and turns
 * the user's clicks into a result string for the caller. The public Show methods pick a slide
 * fragment from license, trial and version state, and NavigateToUrl opens the dialog on index.html
 * plus that fragment and blocks until it closes. While the dialog is open, the navigation handlers
 * cancel links on the two custom schemes. They then move to another slide by injected script, call
 * back into license activation or settings, or close the dialog with the link as the result.
 * Everything shares static fields, and a pending activation makes NavigateToUrl open a slide again
 * after the dialog closes.
 */
using log4net;
using Microsoft.Web.WebView2.Core;
using OffShootSettings;
using Sentry;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Onboarding
{
    /// <summary>
    /// All members are static, so the dialog, the callbacks and the result live in fields shared by
    /// the event handlers and the Show methods, and each new dialog overwrites them.
    /// </summary>
    public class OnboardingLogic
    {
        #region Constants declaration
        /// <summary>
        /// Prefix test for ordinary web links in the page; it matches both http and https, and such
        /// links open in the default browser instead of inside the dialog.
        /// </summary>
        private const string GENERAL_URL = "http";

        // Pages
        private const string INTRODUCTION = "#introduction?mode={0}";
        private const string WHATSNEW = "#whatsnew?mode={0}";
        /// <summary>
        /// Fragments appended to index.html select the slide, and string.Format fills the
        /// placeholders: with 5 trial days left and no Pro license this becomes
        /// #days-left?days=5&amp;mode=normal.
        /// </summary>
        private const string TRIAL = "#days-left?days={0}&mode={1}";
        private const string TRIAL_QUIT = "#days-left-quit?days={0}&mode={1}";
        private const string TRIAL_END = "#trial-end?mode={0}";
        private const string TRIAL_REQUEST = "#trial-request?mode={0}";
        /// <summary>
        /// Query parameter names read from the result URL the page hands back; when trial-requested
        /// is true, the email value is passed to the license controller.
        /// </summary>
        private const string TRIAL_REQUESTED = "trial-requested";
        private const string TRIAL_EMAIL = "email";
        private const string EXPIRED = "#expired?mode={0}";
        private const string DEACTIVATED = "#deactivated?mode={0}";
        private const string INVALID = "#invalid?mode={0}";
        private const string OUTDATED = "#outdated?mode={0}";
        private const string MIGRATION_ERROR = "#migration-error?mode={0}";
        /// <summary>
        /// Both callers here fill the userID slot with -1 and the date slot with UpdatesUntil as
        /// yyyyMMdd, or empty when there is none.
        /// </summary>
        private const string INCOMPATIBLE = "#incompatible?key={0}&seats={1}&email={2}&dateKey={3}&licenseTypeID={4}&mode={5}&userID={6}&rollbackVersion={7}&rollbackURL={8}";
        /// <summary>
        /// Same layout as INCOMPATIBLE plus the running version and the latest version; only
        /// ShowOnboardingForUpdates builds it.
        /// </summary>
        private const string UPGRADE = "#upgrade?key={0}&seats={1}&email={2}&dateKey={3}&licenseTypeID={4}&mode={5}&userID={6}&currentVersion={7}&rollbackVersion={8}&rollbackURL={9}&newVersion={10}";
        /// <summary>
        /// The templates without a mode parameter are reached only from inside an open dialog
        /// through NavigateToUrlByAppendingAndClickingLink, never as the start fragment.
        /// </summary>
        private const string UPGRADE_TO_PRO = "#upgrade-to-pro";
        private const string WHATSNEW_PRO = "#whatsnew-pro?mode={0}";
        private const string CONVERT_TO_FLOATING = "#convert-to-floating";
        private const string CONVERT_TO_FLOATING_BUSY = "#convert-to-floating-busy";
        private const string CONVERT_TO_FLOATING_SUCCESS = "#convert-to-floating-success";
        private const string CONVERT_TO_FLOATING_FAIL = "#convert-to-floating-fail";

        /// <summary>
        /// Appended directly to the onboarding path both for the dialog URL and for reading the
        /// file, so that path must end with a separator.
        /// </summary>
        private const string INDEX = "index.html";
        /// <summary>
        /// Token the parser is positioned on before GetNodeAttribute scans elements for an id.
        /// </summary>
        private const string DOCTYPE = "!DOCTYPE html";
        #endregion

        #region Fields
        /// <summary>
        /// Result of the current dialog: reset to empty on each open, then set by the handlers to a
        /// clicked custom-scheme link or the quit URL; NavigateToUrl returns it.
        /// </summary>
        private static string _onboardingArguments = null;
        /// <summary>
        /// Text of index.html, read on the first GetNodeAttribute call and reused afterwards.
        /// </summary>
        private static string _html = null;
        /// <summary>
        /// Start fragment of the dialog opened most recently, kept so that an activation can return
        /// to it.
        /// </summary>
        private static string _currentUrl = null;
        /// <summary>
        /// Set when the activate link is clicked and cleared by NavigateToUrl after the dialog
        /// closes; while it is set, a nested NavigateToUrl call returns null without opening
        /// anything.
        /// </summary>
        private static bool _activationInProgress = false;
        /// <summary>
        /// Copy of _currentUrl taken when activation began; ShowCurrentUrlOrIncompatible reopens
        /// this slide.
        /// </summary>
        private static string _urlDuringActivation = null;

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Non-null only while NavigateToUrl has a dialog open; the handlers and
        /// CloseOnboardingDialog reach the window and its WebView through it.
        /// </summary>
        private static OnboardingDialog _onboardingDialog = null;
        /// <summary>
        /// Callbacks supplied by the Show methods and invoked from Browser_NavigationStarting; they
        /// stay in place after the dialog closes.
        /// </summary>
        private static Func<string, Task<bool>> _activateLicenseMethod;
        private static Action<string> _showSettingsDialog;

        /// <summary>
        /// Created once when the class is first used; its string form prefixes every dialog URL.
        /// </summary>
        private static Uri _baseUri = new Uri(SettingProvider.CompleteOnboardingPath);
        #endregion

        #region Events
        // WebView events
        private static async void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Slide currently shown: a source ending in #whatsnew?mode=pro gives #whatsnew, which
            // is compared with GetSlide of a template to tell where the click came from.
            string currentSlide = GetSlide(new Uri((sender as CoreWebView2)?.Source).Fragment);

            _logger.Debug($"WebView navigates to {e.Uri}");

            // Links on the two custom schemes are actions, not real navigations, so they are
            // cancelled and dispatched by prefix in the order below; the first matching branch
            // wins.
            if (e.Uri.ToString().StartsWith("offshoot://", StringComparison.InvariantCultureIgnoreCase) ||
                e.Uri.ToString().StartsWith("hedge://", StringComparison.InvariantCultureIgnoreCase))
            {
                e.Cancel = true;

                // True only for a non-Pro license still marked as first launch, that is licensed
                // or has active or extended paid updates, whose license migration was retrieved,
                // and whose paid updates state is percentage exceeded. It decides whether leaving
                // the what's new slide detours to the upgrade slide.
                bool upgradeToProBeforeStarting = !LicenseController.Instance.LicenseInformation.Pro &&
                    OffShootSettings.SettingProvider.Instance.GetValue<bool>("OnboardingOffShootFirstLaunch") &&
                    (LicenseController.Instance.LicenseInformation.LicenseState == LicenseState.LICENSED ||
                    LicenseController.Instance.LicenseInformation.PaidUpdatesState.In(PaidUpdatesState.ACTIVE, PaidUpdatesState.EXTEND)) &&
                    LicenseController.Instance.HLMLicenseRetrieved && // hard license migration was done and is a valid license
                    LicenseController.Instance.LicenseInformation.PaidUpdatesState == PaidUpdatesState.PERCENTAGEEXCEEDED;

                // Activation is awaited inside the handler, and the slide being shown is
                // remembered so that NavigateToUrl can come back to it after the dialog closes.
                if (e.Uri.ToString().StartsWith(OffShootSettings.SettingProvider.GetUrlString("activate")))
                {
                    _activationInProgress = true;
                    _urlDuringActivation = _currentUrl;

                    // With no callback or a failed activation the dialog stays open and
                    // _activationInProgress stays set, so when the user closes it NavigateToUrl
                    // still runs the post-activation step. On success the dialog closes with an
                    // empty result.
                    if (_activateLicenseMethod != null && await _activateLicenseMethod(string.Empty))
                    {
                        _onboardingArguments = string.Empty;
                        _onboardingDialog.DialogResult = true;
                    }
                }

                else if (e.Uri.ToString().StartsWith(OffShootSettings.SettingProvider.GetUrlString("mainview"), StringComparison.InvariantCultureIgnoreCase) &&
                    currentSlide == GetSlide(WHATSNEW) && upgradeToProBeforeStarting)
                {
                    // Taken only from the what's new slide and only when
                    // upgradeToProBeforeStarting holds; otherwise the link falls through to the
                    // later prefix tests.
                    await NavigateToUrlByAppendingAndClickingLink(UPGRADE_TO_PRO, currentSlide);
                }

                else if (e.Uri.ToString().StartsWith(OffShootSettings.SettingProvider.GetUrlString("dont-upgrade-to-pro"), StringComparison.InvariantCultureIgnoreCase))
                {
                    // Conversion is offered only after the user declined the upgrade on the
                    // upgrade slide itself; any other case ends onboarding through the mainview
                    // link.
                    if (LicenseController.Instance.ConvertibleToFloatingLicense == ConversionToFloatingLicense.ALLOWED &&
                        currentSlide == GetSlide(UPGRADE_TO_PRO))
                    {
                        await NavigateToUrlByAppendingAndClickingLink(CONVERT_TO_FLOATING, currentSlide);
                    }
                    else
                    {
                        OffShootSettings.SettingProvider.Instance.SetValue<bool>("OnboardingOffShootFirstLaunch", false);
                        // Navigating to the mainview link re-enters this handler. The first-launch
                        // flag is a term of upgradeToProBeforeStarting, so clearing it keeps that
                        // pass from being sent back to the upgrade slide.
                        _onboardingDialog.Browser.WebView2.CoreWebView2.Navigate("offshoot://mainview");
                    }
                }

                else if (e.Uri.ToString().StartsWith(OffShootSettings.SettingProvider.GetUrlString("upgrade-to-pro"), StringComparison.InvariantCultureIgnoreCase))
                {
                    // Leaves onboarding first; the store page opens only when a product key
                    // exists, and the first-launch flag is cleared only in that case.
                    _onboardingDialog.Browser.WebView2.CoreWebView2.Navigate("offshoot://mainview");
                    string productKey = LicenseController.Instance.LicenseInformation.ProductKey;

                    if (string.IsNullOrEmpty(productKey))
                        return;

                    OffShootSettings.SettingProvider.Instance.SetValue<bool>("OnboardingOffShootFirstLaunch", false);

                    BrowserHelper.OpenInDefaultBrowser($"{LicenseController.Instance.ApiHomeUrl}/store/hedge/licenses/{productKey}?features=offshoot,floating");
                }

                else if (e.Uri.ToString().StartsWith(OffShootSettings.SettingProvider.GetUrlString("convert-to-floating"), StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only shows the busy slide; Browser_SourceChanged sees that slide and
                    // performs the conversion.
                    await NavigateToUrlByAppendingAndClickingLink(CONVERT_TO_FLOATING_BUSY, currentSlide);
                }

                else if (e.Uri.ToString().StartsWith(OffShootSettings.SettingProvider.GetUrlString("dont-convert-to-floating"), StringComparison.InvariantCultureIgnoreCase))
                {
                    // Declining conversion clears the first-launch flag and leaves through the
                    // mainview link, the same way a declined upgrade does.
                    OffShootSettings.SettingProvider.Instance.SetValue<bool>("OnboardingOffShootFirstLaunch", false);
                    _onboardingDialog.Browser.WebView2.CoreWebView2.Navigate("offshoot://mainview");
                }
                else if (e.Uri.ToString().StartsWith(OffShootSettings.SettingProvider.GetUrlString("opensettings"), StringComparison.InvariantCultureIgnoreCase))
                {
                    if (_showSettingsDialog != null)
                    {
                        // The tab query parameter of the link selects the settings tab, and the
                        // dialog stays open.
                        string tab = HttpHelper.GetUrlParameter(e.Uri.ToString(), "tab");
                        _showSettingsDialog(tab);
                    }
                }
                else
                {
                    // Any other custom-scheme link becomes the dialog result, so the page can hand
                    // values such as trial-requested and email back to the callers.
                    _onboardingArguments = e.Uri.ToString();
                    _onboardingDialog.DialogResult = true;
                }
            }
            else if (e.Uri.ToString().StartsWith(GENERAL_URL, StringComparison.InvariantCultureIgnoreCase))
            {
                // Web links open in the default browser; other schemes, such as the page's own
                // resources, are left to WebView2.
                e.Cancel = true;
                BrowserHelper.OpenInDefaultBrowser(e.Uri.ToString());
            }
        }

        /// <summary>
        /// Changes slide from script by clicking a temporary hidden link, so the page itself
        /// handles the new fragment. The fragment is percent-escaped and decoded in script, which
        /// keeps quotes and other characters out of the JavaScript string literal:
        /// #convert-to-floating is embedded as %23convert-to-floating. Script failures are only
        /// logged at debug level.
        /// </summary>
        private static async Task NavigateToUrlByAppendingAndClickingLink(string relativeUri, string currentSlide)
        {
            string encodedHtml = Uri.EscapeDataString(relativeUri);
            string script = @"
                (function() {
                    var link = document.createElement('a');
                    link.href = decodeURIComponent('" + encodedHtml + @"');
                    link.style.display = 'none'; // Use 'none' instead of 'hidden' for the display property
                    document.body.appendChild(link); // Append to body to ensure visibility in DOM
                    link.click();
                    document.body.removeChild(link); // Clean up after click
                })();";
            try
            {
                await _onboardingDialog.Browser.WebView2.CoreWebView2.ExecuteScriptAsync(script);
            } catch (Exception ex) { _logger.Debug($"Exception occurred on NavigateToUrlByAppendingAndClickingLink. Message: {ex.Message}"); }

        }

        /// <summary>
        /// Slide part of a fragment is everything before the first '?':
        /// #days-left?days=5&amp;mode=pro gives #days-left, and null or empty gives an empty
        /// string.
        /// </summary>
        private static string GetSlide(string url)
        {
            return !string.IsNullOrEmpty(url) ? url.Split('?')[0] : string.Empty;
        }

        /// <summary>
        /// Runs on every source change but acts only when the busy slide is shown, so the
        /// conversion starts after that slide is displayed. On success the first-launch setting is
        /// deleted, and in both cases the dialog moves on to the success or fail slide.
        /// </summary>
        private static async void Browser_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            var uri = new Uri(_onboardingDialog.Browser.WebView2.Source.AbsoluteUri);
            var currentSlide = GetSlide(uri.Fragment);

            // Uri.Fragment keeps the leading '#', so the slide matches the constant directly.
            if (currentSlide == CONVERT_TO_FLOATING_BUSY)
            {
                bool converted = await LicenseController.Instance.ConvertToFloating();

                if (converted) OffShootSettings.SettingProvider.Instance.DeleteValue("OnboardingOffShootFirstLaunch");

                await NavigateToUrlByAppendingAndClickingLink((converted ? CONVERT_TO_FLOATING_SUCCESS : CONVERT_TO_FLOATING_FAIL), currentSlide);
            }
        }

        /// <summary>
        /// Makes the WebView visible once a navigation completes, if it is not visible yet.
        /// </summary>
        private static void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_onboardingDialog != null && _onboardingDialog.Browser.WebView2.Visibility != Visibility.Visible)
            {
                _onboardingDialog.Browser.WebView2.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Only the trial and expired-trial states get a slide. In any other state relativeUri
        /// stays null, no dialog opens and the empty result comes back. Because activateOwner is
        /// false, the owner stays hidden after the dialog closes.
        /// </summary>
        public static async Task<string> ShowOnboardingOnQuit(Window owner)
        {
            string relativeUri = null;

            // Trial
            if (OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.TRIAL ||
                OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.TRIALEXPIRED)
            {
                relativeUri = string.Format(TRIAL_QUIT, OffShootSettings.SettingProvider.Instance.TrialDaysLeft,
                        OffShootSettings.SettingProvider.Instance.IsProLicence ? "pro" : "normal");
            }

            return await NavigateToUrl(relativeUri, owner, false);
        }

        /// <summary>
        /// Opens with no owner, so no window is hidden. When the result link carries
        /// trial-requested=true, its email parameter is recorded.
        /// </summary>
        public static async Task<string> ShowOnboardingTrialRequest(Window owner)
        {
            string result = await NavigateToUrl(string.Format(TRIAL_REQUEST, OffShootSettings.SettingProvider.Instance.IsProLicence ? "pro" : "normal"), null);

            if (HttpHelper.GetUrlParameter(result, TRIAL_REQUESTED).Equals("true", StringComparison.InvariantCultureIgnoreCase))
                LicenseController.Instance.SetTrialMailRequested(HttpHelper.GetUrlParameter(result, TRIAL_EMAIL));

            return result;
        }

        /// <summary>
        /// Stores both callbacks for the navigation handler before choosing a slide. Paid-update
        /// states come first; otherwise the what's new version and then the trial or license state
        /// decide, and with no match no dialog opens.
        /// </summary>
        public static async Task<string> ShowOnboardingOnStartup(LicenseInformation license, VersionInformation allowedVersion,
            Func<string, Task<bool>> activateLicenseMethod, Action<string> showSettingsDialog)
        {
            string relativeUri = null;
            _activateLicenseMethod = activateLicenseMethod;
            _showSettingsDialog = showSettingsDialog;

            // This branch is entered only for paid updates states other than unknown, not allowed
            // and percentage exceeded. Of those, invalid and incompatible get a slide, and the
            // rest leave relativeUri null.
            if (!license.PaidUpdatesState.In(PaidUpdatesState.UNKNOWN, PaidUpdatesState.NOTALLOWED, PaidUpdatesState.PERCENTAGEEXCEEDED))
            {
                switch (license.PaidUpdatesState)
                {
                    case PaidUpdatesState.UNKNOWN:
                    case PaidUpdatesState.NOTALLOWED:
                    case PaidUpdatesState.PERCENTAGEEXCEEDED:
                        relativeUri = null;
                        break;
                    case PaidUpdatesState.INVALID:
                        relativeUri = string.Format(INVALID, (license.Pro ? "pro" : "normal"));
                        break;
                    case PaidUpdatesState.INCOMPATIBLE:
                        // Rollback version and download URL are empty strings when there is no
                        // rollback version.
                        relativeUri = string.Format(INCOMPATIBLE,
                            license.ProductKey, license.Seats, license.Email,
                            license.UpdatesUntil?.ToString("yyyyMMdd") ?? string.Empty, license.LicenseTypeId, license.Pro ? "pro" : "normal", -1,
                            allowedVersion.RollbackVersion != null ? allowedVersion.RollbackVersion.Version.ToFriendlyString() : string.Empty,
                            allowedVersion.RollbackVersion != null ? allowedVersion.RollbackVersion.DownloadUrl : string.Empty);
                        break;
                }
            }
            else
            {
                // Version attribute of the element with id whatsnew in index.html; empty when it
                // cannot be read.
                string actualVersion = GetNodeAttribute("whatsnew", "version");
                // First Launch
                if (string.IsNullOrWhiteSpace(OffShootSettings.SettingProvider.Instance.GetValue<string>("OnboardingWhatsNewVersion")))
                {
                    // First launch means no version is stored yet. Storing the page version means
                    // a later start with the same page skips both the introduction and what's new.
                    OffShootSettings.SettingProvider.Instance.SetValue<string>("OnboardingWhatsNewVersion", actualVersion);
                    OffShootSettings.SettingProvider.Instance.DeleteValue("OnboardingOffShootFirstLaunch");
                    relativeUri = string.Format(INTRODUCTION, license.Pro ? "pro" : "normal");
                }
                // WhatsNew
                else if (OffShootSettings.SettingProvider.Instance.GetValue<string>("OnboardingWhatsNewVersion") != actualVersion)
                {
                    // A stored version that differs from the page, such as stored 1.0 and page
                    // 2.0, means the page changed; the new version is stored so that what's new
                    // shows once.
                    OffShootSettings.SettingProvider.Instance.SetValue<string>("OnboardingWhatsNewVersion", actualVersion);
                    // Pro and trial users get the Pro variant and have the first-launch setting
                    // deleted. Others keep it, which feeds upgradeToProBeforeStarting when they
                    // leave the what's new slide.
                    if (license.Pro ||
                        OffShootSettings.SettingProvider.Instance.LicenseState.In(LicenseState.TRIAL, LicenseState.TRIALEXTENDED))
                    {
                        OffShootSettings.SettingProvider.Instance.DeleteValue("OnboardingOffShootFirstLaunch");
                        relativeUri = string.Format(WHATSNEW_PRO, license.Pro ? "pro" : "normal");
                    }
                    else
                    {
                        relativeUri = string.Format(WHATSNEW, license.Pro ? "pro" : "normal");
                    }
                }
                // Trial
                else if (OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.TRIAL)
                {
                    // TrialDaysLeft comes from the settings, while the mode comes from the license
                    // passed in.
                    relativeUri = string.Format(TRIAL, OffShootSettings.SettingProvider.Instance.TrialDaysLeft,
                        license.Pro ? "pro" : "normal");
                }
                // Trial end
                else if (OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.TRIALEXPIRED)
                {
                    relativeUri = string.Format(TRIAL_END, license.Pro ? "pro" : "normal");
                }
                // License Expired
                else if (OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.LICENSEEXPIRED)
                {
                    relativeUri = string.Format(EXPIRED, license.Pro ? "pro" : "normal");
                }
                else if (OffShootSettings.SettingProvider.Instance.LicenseState == LicenseState.DEACTIVATED &&
                    OffShootSettings.SettingProvider.Instance.SoftActivationState == SoftActivationState.DEACTIVATED)
                {
                    // The deactivated slide needs both the license state and the soft activation
                    // state to be deactivated.
                    relativeUri = string.Format(DEACTIVATED, license.Pro ? "pro" : "normal");
                }
            }

            // The owner is null here, so no window is hidden or shown again around the dialog.
            string result = await NavigateToUrl(relativeUri, null, true);

            if (HttpHelper.GetUrlParameter(result, TRIAL_REQUESTED).Equals("true", StringComparison.InvariantCultureIgnoreCase))
                LicenseController.Instance.SetTrialMailRequested(HttpHelper.GetUrlParameter(result, TRIAL_EMAIL));

            return result;
        }

        /// <summary>
        /// Expired takes precedence over deactivated, and both take precedence over the paid
        /// updates check. Deactivated shows unless soft activation is still activated.
        /// allowedVersion may be null, and then the rollback fields are empty.
        /// </summary>
        public static async Task<string> ShowOnboardingForLicense(LicenseInformation license, VersionInformation allowedVersion,
            Window owner, Func<string, Task<bool>> activateLicenseMethod)
        {
            _activateLicenseMethod = activateLicenseMethod;

            string relativeUri = null;

            if ((license.LicenseState == LicenseState.LICENSEEXPIRED))
            {
                relativeUri = string.Format(EXPIRED, (license.Pro ? "pro" : "normal"));
            }
            else if ((license.LicenseState == LicenseState.DEACTIVATED) && (license.SoftActivationState != SoftActivationState.ACTIVATED))
            {
                relativeUri = string.Format(DEACTIVATED, (license.Pro ? "pro" : "normal"));
            }
            else
            {
                switch (license.PaidUpdatesState)
                {
                    case PaidUpdatesState.UNKNOWN:
                    case PaidUpdatesState.NOTALLOWED:
                    case PaidUpdatesState.PERCENTAGEEXCEEDED:
                        relativeUri = null;
                        break;
                    case PaidUpdatesState.INVALID:
                        relativeUri = string.Format(INVALID, (license.Pro ? "pro" : "normal"));
                        break;
                    case PaidUpdatesState.INCOMPATIBLE:
                        relativeUri = string.Format(INCOMPATIBLE,
                            license.ProductKey, license.Seats, license.Email,
                            license.UpdatesUntil.HasValue ? license.UpdatesUntil.Value.ToString("yyyyMMdd") : string.Empty, license.LicenseTypeId,
                            license.Pro ? "pro" : "normal", -1,
                            allowedVersion?.RollbackVersion != null ? allowedVersion.RollbackVersion.Version.ToFriendlyString() : string.Empty,
                            allowedVersion?.RollbackVersion != null ? allowedVersion.RollbackVersion.DownloadUrl : string.Empty);
                        break;
                }
            }

            return await NavigateToUrl(relativeUri, owner);
        }

        /// <summary>
        /// Offers the upgrade slide only to a licensed user with active or extended paid updates
        /// when the latest release is dated after UpdatesUntil. A null allowedVersion or
        /// UpdatesUntil makes the lifted comparison false, so no dialog opens and the empty result
        /// is returned.
        /// </summary>
        public static async Task<string> ShowOnboardingForUpdates(LicenseInformation license, VersionInformation allowedVersion, Window owner,
            Func<string, Task<bool>> activateLicenseMethod)
        {
            _activateLicenseMethod = activateLicenseMethod;

            string relativeUri = null;

            if ((license.LicenseState == LicenseState.LICENSED) && license.PaidUpdatesState.In(PaidUpdatesState.ACTIVE, PaidUpdatesState.EXTEND))
            {
                // Update only available when start date stamp of a newer version is greater than UpdatesUntil
                if (allowedVersion?.LatestVersion.ReleaseDate > license.UpdatesUntil)
                {
                    relativeUri = string.Format(UPGRADE,
                        license.ProductKey, license.Seats, license.Email,
                        license.UpdatesUntil.HasValue ? license.UpdatesUntil.Value.ToString("yyyyMMdd") : string.Empty, license.LicenseTypeId,
                        license.Pro ? "pro" : "normal", -1,
                        OffShootSettings.SettingProvider.Instance.ApplicationVersion.ToFriendlyString(true),
                        allowedVersion.RollbackVersion.Version.ToFriendlyString(true),
                        allowedVersion.RollbackVersion.DownloadUrl,
                        allowedVersion.LatestVersion.Version.ToFriendlyString());
                }
            }

            return await NavigateToUrl(relativeUri, owner);
        }

        /// <summary>
        /// Setting DialogResult on a WPF window closes it and must happen on the thread that owns
        /// the window, so the change is marshalled through the application dispatcher. The empty
        /// result then reaches NavigateToUrl, where PreventHacking may still replace it.
        /// </summary>
        public static async void CloseOnboardingDialog()
        {
            if (_onboardingDialog != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _onboardingArguments = string.Empty;
                    _onboardingDialog.DialogResult = true;
                });
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Opens the dialog modally and turns the way it closed into the result. It returns null
        /// while an activation is pending or if anything throws. With a null relativeUri no dialog
        /// opens and the result is empty.
        /// </summary>
        private static async Task<string> NavigateToUrl(string relativeUri, Window owner, bool activateOwner = true)
        {
            if (!_activationInProgress)
            {
                _onboardingArguments = string.Empty;

                try
                {
                    if (relativeUri != null)
                    {
                        // Base path, then index.html, then a fragment such as
                        // #trial-end?mode=normal; the fragment selects the slide.
                        var contentUri = $"{_baseUri}{INDEX}{relativeUri}";

                        string[] interactProtocol = { "offshoot://", "hedge://" };
                        _onboardingDialog = new OnboardingDialog(contentUri, interactProtocol,
                            Browser_SourceChanged, Browser_NavigationStarting, Browser_NavigationCompleted);

                        // Remembered so that an activation started in this dialog can reopen the
                        // same slide.
                        _currentUrl = relativeUri;

                        // ShowDialog blocks until a handler sets DialogResult or the user closes
                        // the window; the owner is hidden in the meantime.
                        owner?.Hide();
                        _onboardingDialog.ShowDialog();

                        if (owner != null && activateOwner)
                        {
                            try
                            {
                                // A failure to show the owner again is reported to Sentry with the
                                // slide as a breadcrumb, and the result is still returned.
                                owner.Show();
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.AddBreadcrumb(message: relativeUri, category: "Onboarding.NavigateToUrl");
                                SentrySdk.CaptureException(ex);
                            }
                        }

                        // Closing the window without a handler setting DialogResult leaves it
                        // false, which maps to quit unless an activation is pending.
                        if (_onboardingDialog.DialogResult == false && !_activationInProgress)
                        {
                            _onboardingArguments = OffShootSettings.SettingProvider.GetUrlString("quit");
                        }
                        
                        // The handlers are detached and the field cleared before any reopening, so
                        // the nested call below creates its own dialog and handlers.
                        _onboardingDialog.UnsubscribeEvents();
                        _onboardingDialog = null;

                        // The flag is cleared first so that the nested NavigateToUrl inside
                        // ShowCurrentUrlOrIncompatible can open a dialog. Its return value is
                        // dropped, but it overwrites _onboardingArguments, which this call then
                        // returns.
                        if (_activationInProgress)
                        {
                            _activationInProgress = false;

                            await ShowCurrentUrlOrIncompatible(owner, activateOwner);
                        }
                    }

                    // relativeUri here is the first slide, not the one opened by any nested call.
                    return PreventHacking(relativeUri, _onboardingArguments);
                }
                catch (Exception ex) { _logger.Debug($"Exception occured on NavigateToUrl. Message: {ex.Message}"); }
            }

            return null;
        }

        /// <summary>
        /// If the license is now licensed with no paid-update problem, the slide shown at
        /// activation returns with the same owner. Otherwise the license slide for the current
        /// license is chosen and shown without an owner.
        /// </summary>
        private static async Task ShowCurrentUrlOrIncompatible(Window owner, bool activateOwner)
        {
            if (LicenseController.Instance.LicenseInformation.LicenseState.In(LicenseState.LICENSED) &&
                LicenseController.Instance.LicenseInformation.PaidUpdatesState.In(PaidUpdatesState.UNKNOWN, PaidUpdatesState.NOTALLOWED, PaidUpdatesState.PERCENTAGEEXCEEDED))
            {
                await NavigateToUrl(_urlDuringActivation, owner, activateOwner);
            }
            else
            {
                await ShowOnboardingForLicense(LicenseController.Instance.LicenseInformation, LicenseController.Instance.AllowedVersion, null, _activateLicenseMethod);
            }
        }

        /// <summary>
        /// For the invalid, outdated and incompatible slides, any result other than the restart URL
        /// becomes the quit URL: closing #invalid?mode=normal with an empty result yields quit. The
        /// mode in the comparison comes from IsProLicence, so the invalid and outdated slides match
        /// only when it agrees with the mode the slide was built with. Other slides pass the result
        /// through unchanged.
        /// </summary>
        private static string PreventHacking(string relativeUri, string arguments)
        {
            if (relativeUri != null)
            {
                if ((relativeUri == string.Format(INVALID, (OffShootSettings.SettingProvider.Instance.IsProLicence ? "pro" : "normal"))) ||
                    (relativeUri == string.Format(OUTDATED, (OffShootSettings.SettingProvider.Instance.IsProLicence ? "pro" : "normal"))) ||
                    relativeUri.StartsWith("#incompatible", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (arguments != OffShootSettings.SettingProvider.GetUrlString("restart"))
                    {
                        arguments = OffShootSettings.SettingProvider.GetUrlString("quit");
                    }
                }
            }

            return arguments;
        }

        /// <summary>
        /// Returns an attribute of the first element whose id equals node. Traversal starts at the
        /// doctype and stops when an element matches or Traverse returns false. A missing attribute
        /// or any exception gives an empty string.
        /// </summary>
        private static string GetNodeAttribute(string node, string attribute)
        {
            try
            {
                _html ??= File.ReadAllText($"{SettingProvider.CompleteOnboardingPath}{INDEX}");

                var parser = new MariGold.HtmlParser.HtmlTextParser(_html);

                bool exists = true;
                parser.FindFirst(DOCTYPE);

                // A null current node, a node without an id and a node with a different id are all
                // skipped.
                while (exists && (parser.Current == null || !parser.Current.Attributes.TryGetValue("id", out string id) || id != node))
                {
                    exists = parser.Traverse();
                }

                if (parser.Current != null)
                {
                    parser.Current.Attributes.TryGetValue(attribute, out string value);
                    return value ?? string.Empty;
                }

                return string.Empty;
            }
            catch (Exception ex) { _logger.Debug($"Exception occured on getting Node Attribute. Message: {ex.Message}"); }

            return string.Empty;
        }
        #endregion
    }
}
