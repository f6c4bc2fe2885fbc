/*
 * Exercises LicenseController, the licence wizard view model, HLMAPIHelper and UpdateController
 * against a licence library that refuses activations, loopback HTTP servers and temporary files.
 * StartLicenseController sets up the one process-wide controller from the settings and runs
 * CheckLicense. The collection attribute keeps tests that share that controller from running in
 * parallel. ServeOnce answers a single request on a TcpListener and hands back what the client
 * sent, so tests check both the outcome and the outgoing request. StoreSetting writes
 * registry-backed setting values through non-public SpecificSettingBase methods, and the tests
 * that use it delete the value again in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using OffShootSettings;
using OffShootSettings.Setting;
using Xunit;

namespace OffShoot.Tests;

/// <summary>
/// Licensing (through LicenseController.Instance, with the always-refusing TurboActivate stand-in) and updates.
/// The licence controller is one process-wide instance: each test starts it again from the settings.
/// </summary>
[Collection("LicenseController")]
public class LicensingTests
{
    /// <summary>
    /// Seven hyphen-separated groups of four characters. ProductKeyValid accepts it, so refusals
    /// for this key come from activation rather than the format check, while its lowercase form is
    /// rejected.
    /// </summary>
    private const string WellFormedKey = "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ-2345";

    private static async Task<LicenseController> StartLicenseController()
    {
        // Setup must come first so the shared instance works from the current settings;
        // CheckLicense then fills LicenseInformation and the setting values that mirror it.
        SettingProvider.Instance.SetupLicenseController();
        await LicenseController.Instance.CheckLicense();
        return LicenseController.Instance;
    }

    #region Jobs

    [Fact]
    public async Task CheckLicense_AtStart_IsUnlicensed_AndTheSettingsFollowIt()
    {
        var controller = await StartLicenseController();

        // The settings follow the controller: unlicensed means no Pro licence, no Pro option, no
        // trial and zero trial days left.
        Assert.Equal(LicenseState.UNLICENSED, controller.LicenseInformation.LicenseState);
        Assert.True(SettingProvider.Instance.LicenseControllerInitialized);
        Assert.Equal(LicenseState.UNLICENSED, SettingProvider.Instance.LicenseState);
        Assert.False(SettingProvider.Instance.IsProLicence);
        Assert.False(SettingProvider.Instance.AllowProOption);
        Assert.False(SettingProvider.Instance.InTrial);
        Assert.Equal(0, SettingProvider.Instance.TrialDaysLeft);
    }

    [Fact]
    public async Task ActivateLicense_And_ActivateTrial_AreRefusedWithTheMappedErrors()
    {
        var controller = await StartLicenseController();

        // A well-formed key is refused as INVALID_KEY and the trial as TRIAL_NOT_ELIGIBLE; neither
        // refusal changes the licence state.
        Assert.False(await controller.ActivateLicense(WellFormedKey));
        Assert.Equal(LicenseError.INVALID_KEY, controller.LicenseInformation.Error);
        Assert.Equal(LicenseState.UNLICENSED, controller.LicenseInformation.LicenseState);

        Assert.False(await controller.ActivateTrial("someone@example.com"));
        Assert.Equal(LicenseError.TRIAL_NOT_ELIGIBLE, controller.LicenseInformation.Error);
        Assert.Equal(LicenseState.UNLICENSED, controller.LicenseInformation.LicenseState);
        Assert.False(SettingProvider.Instance.InTrial);
    }

    [Fact]
    public async Task DeactivateLicense_OnAnUnlicensedInstall_StaysUnlicensedWithoutError()
    {
        var controller = await StartLicenseController();
        var changes = 0;
        // The handler is removed in finally because the controller lives on past this test.
        EventHandler onChange = (_, _) => changes++;
        controller.LicenseChangedEvent += onChange;

        try
        {
            // Returns false, yet Error stays NONE and no change event is raised.
            Assert.False(await controller.DeactivateLicense());
        }
        finally
        {
            controller.LicenseChangedEvent -= onChange;
        }

        Assert.Equal(LicenseState.UNLICENSED, controller.LicenseInformation.LicenseState);
        Assert.Equal(LicenseError.NONE, controller.LicenseInformation.Error);
        Assert.Equal(0, changes);
    }

    [Fact]
    public void GetNewVersions_PicksTheNewerVersions_BetasOnlyWhenAsked()
    {
        var items = Versions();

        // From 2.0 the only newer release is 2.1; allowing betas adds 3.0 ahead of it, so results
        // come newest first and the running 2.0 is left out.
        var releases = UpdateController.GetNewVersions(new Version(2, 0), items, false);
        var withBetas = UpdateController.GetNewVersions(new Version(2, 0), items, true);

        Assert.Equal(new[] { new Version(2, 1) }, releases.Select(v => v.Version));
        Assert.Equal(new[] { new Version(3, 0), new Version(2, 1) }, withBetas.Select(v => v.Version));
    }

    [Fact]
    public async Task GetVersions_ReadsTheListFromTheFileTheSettingPointsAt()
    {
        var file = Path.Combine(Path.GetTempPath(), "offshoot-versions-" + Guid.NewGuid() + ".json");
        await File.WriteAllTextAsync(file, VersionsJson);
        // The app only reads this setting; the test stores it the way the setting itself does.
        StoreSetting("AlternativeUpdateLocation", file);

        try
        {
            // The location was stored before this call, which is where the controller takes it
            // from; null is passed as the other argument.
            SettingProvider.Instance.SetupUpdateController(null);
            var versions = await UpdateController.Instance.GetVersions();

            // All three listed versions come back, the beta included; GetVersions does not filter
            // them.
            Assert.Equal(3, versions.Count);
            Assert.Contains(versions, v => v.Version == new Version(3, 0) && v.ReleaseType == ReleaseTypeEnum.Beta);
        }
        finally
        {
            StoreSetting("AlternativeUpdateLocation", null);
            File.Delete(file);
        }
    }

    #endregion

    #region Key, e-mail and licence-library errors

    /// <summary>
    /// Null, empty, lowercase and a three-group key all fail ProductKeyValid, and ActivateLicense
    /// reports each as INVALID_KEY.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("abcd-efgh-jklm-npqr-stuv-wxyz-2345")]
    [InlineData("ABCD-EFGH-JKLM")]
    public async Task ActivateLicense_WithAnEmptyOrMalformedKey_IsRefusedAsInvalidKey(string key)
    {
        var controller = await StartLicenseController();

        Assert.False(controller.ProductKeyValid(key));
        Assert.False(await controller.ActivateLicense(key));
        Assert.Equal(LicenseError.INVALID_KEY, controller.LicenseInformation.Error);
    }

    [Theory]
    [InlineData(WellFormedKey)]
    [InlineData("id123456789012odr")]
    public async Task ProductKeyValid_AcceptsBothKeyFormats(string key)
    {
        var controller = await StartLicenseController();

        Assert.True(controller.ProductKeyValid(key));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("no-at-sign")]
    [InlineData("Someone <someone@example.com>")]
    public async Task ActivateTrial_WithAnEmptyOrMalformedEmail_IsRefusedBeforeTheLibrary(string email)
    {
        var controller = await StartLicenseController();

        // A display-name form with angle brackets counts as malformed, as does an address without
        // an at sign.
        Assert.False(await controller.ActivateTrial(email));

        // Refused by the e-mail check, not by the licence library (which answers TRIAL_NOT_ELIGIBLE).
        Assert.Equal(LicenseError.GENERAL, controller.LicenseInformation.Error);
        Assert.False(string.IsNullOrEmpty(controller.LicenseInformation.ErrorDescription));
    }

    [Fact]
    public async Task ActivateLicense_WithoutAKey_ReactivatesTheStoredOne_AndThereIsNone()
    {
        var controller = await StartLicenseController();

        // A null key with true as the second argument asks to reactivate the stored key; with none
        // stored the result is INVALID_KEY and the state stays unlicensed.
        Assert.False(await controller.ActivateLicense(null, true));
        Assert.Equal(LicenseError.INVALID_KEY, controller.LicenseInformation.Error);
        Assert.Equal(LicenseState.UNLICENSED, controller.LicenseInformation.LicenseState);
    }

    [Fact]
    public async Task HLMCalls_WithoutAnActivatedKey_AreRefusedWithoutAServer()
    {
        var controller = await StartLicenseController();

        // All three calls return false with no key activated, and afterwards
        // ConvertibleToFloatingLicense reads ERROR.
        Assert.False(await controller.RetrieveHLMLicense(true));
        Assert.False(await controller.RemoveAllActivations(true));
        Assert.False(await controller.ConvertToFloating());
        Assert.False(controller.HLMLicenseRetrieved);
        Assert.Equal(ConversionToFloatingLicense.ERROR, controller.ConvertibleToFloatingLicense);
    }

    [Fact]
    public async Task SetTrialMailRequested_MarksAnUnlicensedInstall_AndACheckKeepsIt()
    {
        var controller = await StartLicenseController();

        // The following CheckLicense keeps TRIALREQUESTED instead of resetting to UNLICENSED, and
        // both the stored address and the setting follow it.
        controller.SetTrialMailRequested("someone@example.com");
        await controller.CheckLicense();

        Assert.Equal(LicenseState.TRIALREQUESTED, controller.LicenseInformation.LicenseState);
        Assert.Equal("someone@example.com", controller.LicenseInformation.Email);
        Assert.Equal(LicenseState.TRIALREQUESTED, SettingProvider.Instance.LicenseState);
    }

    [Fact]
    public async Task HLMAccessToken_IsIssuedByTheServerTheSettingNames_AndARefusalLeavesNoToken()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The base URL goes into the License setting under the detail given as the third argument;
        // the tokens URL is that base with /tokens appended.
        StoreSetting("License", $"http://127.0.0.1:{port}/hlm", "HedgeLicenseManager");

        try
        {
            Assert.Equal($"http://127.0.0.1:{port}/hlm/tokens", SettingProvider.Instance.API_LICENSE_MANAGER_TOKENS);

            // The one-shot server is started before the client call and awaited after it, so the
            // request has been read and answered before the asserts.
            var refused = ServeOnce(listener, "401 Unauthorized", "{}");
            // A 401 answer makes IssueAccessToken return false and leaves no token.
            Assert.False(await HLMAPIHelper.IssueAccessToken("machine", WellFormedKey));
            await refused;
            Assert.False(HLMAPIHelper.AccessTokenIssued);

            var issued = ServeOnce(listener, "200 OK", TokenJson);
            // With 200 and TokenJson a token is held; no further request is served, so GetLicense
            // must answer from the details that came with this response.
            Assert.True(await HLMAPIHelper.IssueAccessToken("machine", WellFormedKey));
            var request = await issued;

            // The head shows a POST to the tokens path carrying an X-Authorization header.
            Assert.StartsWith("POST /hlm/tokens ", request);
            Assert.Contains("X-Authorization: ", request);
            Assert.True(HLMAPIHelper.AccessTokenIssued);
            var license = await HLMAPIHelper.GetLicense();
            Assert.Equal("lic-1", license.Id);
            Assert.Equal(1, license.UsedActivations);
            Assert.Equal(new[] { "device-1" }, license.AllowedDevices);

            // Revoking sends a DELETE to the same path; a 204 with an empty body is accepted and
            // clears AccessTokenIssued.
            var revoked = ServeOnce(listener, "204 No Content", "");
            Assert.True(await HLMAPIHelper.RevokeAccessToken());
            Assert.StartsWith("DELETE /hlm/tokens ", await revoked);
            Assert.False(HLMAPIHelper.AccessTokenIssued);
        }
        finally
        {
            // Deleting the value keeps the loopback URL out of later tests.
            StoreSetting("License", null, "HedgeLicenseManager");
        }
    }

    private const string TokenJson = """
        {
          "data": { "token": "token-1" },
          "additional_data": {
            "license_details": { "id": "lic-1", "seats": 3, "activations": 1, "used_activations": 1 },
            "allowed_devices": [ "device-1" ],
            "activated_devices": [ { "device_id": "device-1", "name": "machine" } ]
          }
        }
        """;

    #endregion

    #region Wizard

    [Fact]
    public void Wizard_OnAnUnlicensedInstall_OffersTrialOrActivate_AndShowsTheRefusal()
    {
        var controller = new RefusingWizardController();
        // The last argument runs each dispatched action at once, so wizard state changes are
        // visible right after each command.
        var wizard = new LicenseInformationWizardViewModel(controller, new LicenseWizardPolicy(), action => action());
        wizard.Initialize();

        // Initialize chooses the first step from the controller's UNLICENSED state.
        Assert.Equal(LicenseInformationStep.TrialOrActivate, wizard.CurrentStep);

        // The first Activate only moves to the key step; with no key entered the command then
        // cannot run.
        wizard.Activate.Execute(null);
        Assert.Equal(LicenseInformationStep.ActivateLicense, wizard.CurrentStep);
        Assert.False(wizard.Activate.CanExecute(null));

        wizard.LicenseKey = WellFormedKey;
        // Waited on synchronously so the refusal is complete before the asserts; the wizard keeps
        // the key step and sets no Outcome.
        wizard.Activate.ExecuteAsync(null).GetAwaiter().GetResult();

        Assert.Equal(WellFormedKey, controller.ActivatedKey);
        Assert.Equal(LicenseError.INVALID_KEY, wizard.Error.Code);
        Assert.Equal(LicenseInformationStep.ActivateLicense, wizard.CurrentStep);
        Assert.Null(wizard.Outcome);
    }

    [Fact]
    public void Wizard_TrialNeedsAValidEmail_AndNoTrialsMeansNoTrialCommand()
    {
        var wizard = new LicenseInformationWizardViewModel(new RefusingWizardController(), new LicenseWizardPolicy(), action => action());
        wizard.Initialize();
        wizard.Trial.Execute(null);
        Assert.Equal(LicenseInformationStep.RequestTrial, wizard.CurrentStep);

        // The display-name form is rejected by CanExecute here, matching the controller's own
        // e-mail check.
        wizard.TrialEmail = "Someone <someone@example.com>";
        Assert.False(wizard.Trial.CanExecute(null));
        wizard.TrialEmail = "someone@example.com";
        Assert.True(wizard.Trial.CanExecute(null));

        // trialsAvailable false disables the Trial command right after Initialize.
        var noTrials = new LicenseInformationWizardViewModel(new RefusingWizardController(), new LicenseWizardPolicy(trialsAvailable: false), action => action());
        noTrials.Initialize();
        Assert.False(noTrials.Trial.CanExecute(null));
    }

    /// <summary>
    /// A wizard controller that refuses like the licence library stand-in.
    /// </summary>
    private sealed class RefusingWizardController : ILicenseWizardController
    {
        /// <summary>
        /// Records the key it was given, so the test can check that the wizard passed its
        /// LicenseKey on unchanged.
        /// </summary>
        public string ActivatedKey { get; private set; }

        public LicenseInformation LicenseInformation { get; } = new LicenseInformation { LicenseState = LicenseState.UNLICENSED };

        /// <summary>
        /// Subscriptions are dropped, so no licence change from this controller reaches the wizard.
        /// </summary>
        public event EventHandler LicenseChangedEvent { add { } remove { } }

        public VersionInformation AllowedVersion => null;

        public Task<bool> ActivateLicense(string key)
        {
            ActivatedKey = key;
            // The error code is set on the LicenseInformation the wizard is given before false is
            // returned, and the wizard then shows INVALID_KEY.
            LicenseInformation.Error = LicenseError.INVALID_KEY;
            return Task.FromResult(false);
        }

        public Task<bool> ActivateTrial(string email) => Task.FromResult(false);

        public Task<bool> DeactivateLicense() => Task.FromResult(false);

        public Task<bool> UpdateLicenseInformation(string email, string first, string last) => Task.FromResult(false);
    }

    #endregion

    #region Versions

    [Fact]
    public async Task GetVersions_ReadsTheListFromALocalAddress_AndAnUnreadableListIsEmpty()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Started before Initialize and GetVersions, so the first request finds the listener
        // accepting.
        var served = ServeOnce(listener, "200 OK", VersionsJson);

        UpdateController.Instance.Initialize($"http://127.0.0.1:{port}/versions.json", new Version(2, 0), false);
        var versions = await UpdateController.Instance.GetVersions();
        await served;

        Assert.Equal(3, versions.Count);

        // A path to a file that does not exist gives an empty list rather than an exception, and
        // UpdatesAvailable is then false.
        UpdateController.Instance.Initialize(Path.Combine(Path.GetTempPath(), "offshoot-no-versions-" + Guid.NewGuid() + ".json"), new Version(2, 0), true);
        Assert.Empty(await UpdateController.Instance.GetVersions());
        Assert.False(await UpdateController.Instance.UpdatesAvailable());
    }

    [Fact]
    public async Task AllowedVersion_FollowsTheUpdatesUntilDate()
    {
        var file = Path.Combine(Path.GetTempPath(), "offshoot-versions-" + Guid.NewGuid() + ".json");
        await File.WriteAllTextAsync(file, VersionsJson);
        try
        {
            UpdateController.Instance.Initialize(file, new Version(2, 1), false);

            // The second argument is a cut-off. One after the 2.1 release lets 2.1 run and update,
            // one between the 2.0 and 2.1 releases blocks both, and null sets no limit.
            var covered = await UpdateController.Instance.GetAllowedVersionInformation(null, new DateTime(2026, 6, 1), null);
            var ended = await UpdateController.Instance.GetAllowedVersionInformation(null, new DateTime(2026, 1, 1), null);
            var open = await UpdateController.Instance.GetAllowedVersionInformation(null, null, null);

            Assert.True(covered.RunningVersionAllowedToRun);
            Assert.True(covered.AllowedToUpdateToLatestVersion);
            Assert.False(ended.RunningVersionAllowedToRun);
            Assert.False(ended.AllowedToUpdateToLatestVersion);
            // Past that cut-off the rollback is 2.0, the last release before it, and the latest is
            // 2.1 rather than the 3.0 beta.
            Assert.Equal(new Version(2, 0), ended.RollbackVersion.Version);
            Assert.Equal(new Version(2, 1), ended.LatestVersion.Version);
            Assert.True(open.AllowedToUpdateToLatestVersion);
        }
        finally
        {
            File.Delete(file);
        }
    }

    private static List<VersionItem> Versions()
    {
        // Same JSON as the file and HTTP tests, so all version tests share one list.
        return Newtonsoft.Json.JsonConvert.DeserializeObject<List<VersionItem>>(VersionsJson);
    }

    /// <summary>
    /// Two releases, 2.0 and 2.1, and a 3.0 beta; the running versions and cut-offs in the tests
    /// are set against these release dates.
    /// </summary>
    private const string VersionsJson = """
        [
          { "Version": "2.0", "ReleaseType": "Release", "ReleaseDate": "2025-11-01", "DownloadUrl": "https://downloads.invalid/2.0" },
          { "Version": "2.1", "ReleaseType": "Release", "ReleaseDate": "2026-03-01", "DownloadUrl": "https://downloads.invalid/2.1" },
          { "Version": "3.0", "ReleaseType": "Beta", "ReleaseDate": "2026-05-01", "DownloadUrl": "https://downloads.invalid/3.0" }
        ]
        """;

    /// <summary>
    /// Answers one HTTP request on the listener; gives the request's head and whatever body came with it.
    /// </summary>
    private static async Task<string> ServeOnce(TcpListener listener, string status, string body)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        var buffer = new byte[8192];
        // One read of up to 8192 bytes is taken as the request; the tests look only at its request
        // line and headers.
        var read = await stream.ReadAsync(buffer);
        var bytes = Encoding.UTF8.GetBytes(body);
        // Content-Length is the body's UTF-8 byte count. Connection: close tells the client the
        // socket ends with this answer, as it does when the using blocks dispose it.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(bytes);
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    /// <summary>
    /// Stores (or, with null, deletes) a value of a setting (its plain value, or a detail) through its own registry storage.
    /// </summary>
    private static void StoreSetting(string settingName, string value, string settingDetail = "")
    {
        // The value goes through the setting's own non-public registry helpers, so it lands where
        // the setting itself stores it.
        var setting = SettingProvider.Instance.GetSetting(settingName);
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        // Null deletes the value named by settingDetail. Otherwise the two-parameter
        // SetRegistryKeyValue overload is picked from the non-public methods and made generic over
        // string before it is invoked.
        if (value == null)
            typeof(SpecificSettingBase).GetMethod("DeleteRegistryKeyValue", flags, new[] { typeof(string) }).Invoke(setting, new object[] { settingDetail });
        else
            typeof(SpecificSettingBase).GetMethods(flags).Single(m => m.Name == "SetRegistryKeyValue" && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(string)).Invoke(setting, new object[] { value, settingDetail });
    }

    #endregion
}
