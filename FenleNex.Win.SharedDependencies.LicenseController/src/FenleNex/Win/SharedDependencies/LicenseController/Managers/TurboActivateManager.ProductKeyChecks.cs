/*
 * Checks and activates product keys. Device registration and trial activation are forwarded only
 * after a gate: an HLM access token for devices, and an optional eligibility check for trials.
 * IsValidProductKeyAsync asks a remote endpoint whether a key is valid. CheckRegisteredKeyAsync
 * inspects the locally stored key and, in some result states, calls IsValidProductKeyAsync and
 * then activates again. Both key checks report their outcome by writing LicenseInformation.Error
 * rather than only through their return value.
 */
using System.Diagnostics;
using System.Net.Http;
using FenleNex.Win.SharedDependencies.LicenseController.Common;
using FenleNex.Win.SharedDependencies.LicenseController.Controls;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.TurboActivate;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;
internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    #region Internal Methods
    /// <summary>
    /// Requests an access token through IssueHLMAccessToken first; only when that succeeds is the
    /// device passed to HLMAPIHelper.AddAllowedDevice, otherwise false is returned without the
    /// call.
    /// </summary>
    internal async Task<bool> AddAllowedDeviceAsync(string device)
    {
        if (await IssueHLMAccessToken())
        {
            return await LicenseController.License.HLMAPIHelper.AddAllowedDevice(device);
        }
        return false;
    }

    /// <summary>
    /// Same token gate as AddAllowedDeviceAsync, but registers the device together with a display
    /// name through HLMAPIHelper.AddActivatedDevice.
    /// </summary>
    internal async Task<bool> AddActivatedDeviceAsync(string device, string name)
    {
        if (await IssueHLMAccessToken())
        {
            return await LicenseController.License.HLMAPIHelper.AddActivatedDevice(device, name);
        }
        return false;
    }

    /// <summary>
    /// With useEligibleForTrialCheck set, an email that EligibleForTrial rejects ends with false
    /// before any activation; otherwise the synchronous ActivateTrial runs on a thread-pool thread
    /// so the caller is not blocked.
    /// </summary>
    internal async Task<bool> ActivateTrialAsync(string email, bool invokeLicenseChangedEvent, bool useEligibleForTrialCheck)
    {
        if (useEligibleForTrialCheck && !await EligibleForTrial(email))
        {
            return false;
        }
        return await Task.Run(() => ActivateTrial(email, invokeLicenseChangedEvent));
    }

    /// <summary>
    /// Posts the key as a multipart form to the URL built by Standards.AdvanceOrderUrl("api"). The
    /// key counts as valid only when the response body contains Options.SSLWEISVALIDSTATUSKEY.
    /// LicenseInformation.Error becomes NONE or KEY_NOT_FOUND; when an exception is caught, Error
    /// keeps its previous value and false is returned.
    /// </summary>
    async Task<bool> IsValidProductKeyAsync(string productKey)
    {
        try
        {
            var url = Standards.AdvanceOrderUrl("api");
            var client = new HttpClient();
            // Removing before adding leaves exactly one API-Key value, because Add on an existing
            // header appends a second value instead of replacing it.
            client.DefaultRequestHeaders.Remove("API-Key");
            client.DefaultRequestHeaders.Add("API-Key", Options.LINCENSEKEYCONFIRMATIONKEY);
            client.DefaultRequestHeaders.Add("AuthorizationCode", Options.LINCENSEISVALIDKEYCONFIRMATIONKEY);
            client.DefaultRequestHeaders.Add("json_response", "true");
            client.DefaultRequestHeaders.Add("xml_response", "false");

            MultipartFormDataContent bodyContent = [];
            // The default Content-Type is swapped for one whose boundary parameter is
            // Options.CONTENTTYPEBOUNDARYKEY in quotes.
            bodyContent.Headers.Remove("Content-Type");
            bodyContent.Headers.Add("Content-Type", $"multipart/form-data; boundary=\"{Options.CONTENTTYPEBOUNDARYKEY}\"");
            bodyContent.Add(new StringContent(Options.PURCHASECONFIRMKEY), "command");
            bodyContent.Add(new StringContent(productKey), "serial");

            var response = await client.PostAsync(url, bodyContent);
            var responseContent = await response.Content.ReadAsStringAsync();
            // Comparing with true makes a null body count as not valid rather than throwing.
            if (responseContent?.Contains(Options.SSLWEISVALIDSTATUSKEY) == true)
            {
                LicenseInformation.Error = LicenseError.NONE;
                return true;
            }
            // Reached when the request completed but the marker text was absent, so the key is
            // reported as not found.
            LicenseInformation.Error = LicenseError.KEY_NOT_FOUND;
        }
        catch (HttpRequestException hre)
        {
            Trace.WriteLine($"TurboActivateManager.IsValidProductKeyAsync -> HttpRequestException -> {hre.Message}");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"TurboActivateManager.IsValidProductKeyAsync -> Exception -> {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// Resets LicenseInformation.Error, then does the work on the thread pool. The path depends on
    /// whether Internal.ToLicenseError reports no error for the key.
    /// </summary>
    async Task<bool> CheckRegisteredKeyAsync(string productKey)
    {
        LicenseInformation.Error = LicenseError.NONE;
        return await Task.Run(async () =>
        {

            LicenseError error = Internal.ToLicenseError(productKey);
            bool flag1 = LicenseInformation.IsNone(error);
            if (flag1)
            {
                PathKey filePath = null;
                RegisterXmlKey key = default;
                // Needs both the key file at Standards.KeyFilePath and a parsed RegisterXmlKey; if
                // either is missing, Error is set to KEY_NOT_FOUND and nothing else happens.
                if (File.Exists(Standards.KeyFilePath(productKey)) && (key = RegisterXmlKey.GetRegisteredKey(productKey, out filePath)) != null)
                {
                    string[] strArray = new string[0];
                    EditionCode editionCode;
                    // A null EditionIdentifier is split as an empty string.
                    TurboActivateManager.Split(key.EditionIdentifier ?? string.Empty, ref strArray, out editionCode);
                    bool flag2 = !File.Exists(Standards.KeyFilePath(productKey));
                    // Trailing whitespace and NUL characters are stripped before the key status is
                    // read again.
                    error = ToLicenseError(productKey.Trim().Trim(['\0']), out ResultCode _);

                    DateTime UTCTime;
                    double logMes1 = 0;
                    TimeSpan logMes2 = default;
                    if (!flag2)
                    {

                        // With no stored renewal date, today's UTC date is used instead; these
                        // values only feed the log line below.
                        UTCTime = key.KeyLifeTimeRenewalUntilDateUTC ?? DateTime.UtcNow.Date.GetDateTimeUTCFrom();
                        logMes1 = UTCTime.GetMilliseconds();
                        logMes2 = TimeSpan.FromMilliseconds(logMes1);
                        // ValidityPeriodEndDateUTC must have a value here, since .Value is read
                        // directly.
                        var logMes3 = TimeSpan.FromMilliseconds(key.ValidityPeriodEndDateUTC.Value.GetMilliseconds());

                        new Log().Write("Expire period from date is " + new[] { UTCTime.Year, UTCTime.Month, UTCTime.Day }.ToStringN("/") + "; Seconds: " + (UTCTime - DateTime.UtcNow).TotalSeconds + "; Milliseconds: " + logMes1 + "; Minutes: " + logMes2.TotalMinutes + "; validity period to : " + new[] { key.ValidityPeriodEndDateUTC.Value.Year, key.ValidityPeriodEndDateUTC.Value.Month, key.ValidityPeriodEndDateUTC.Value.Day }.ToStringN("/") + "; Seconds: " + (key.ValidityPeriodEndDateUTC.Value - DateTime.UtcNow).TotalSeconds + "; Milliseconds: " + logMes3.TotalMilliseconds + "; Minutes: " + logMes3.TotalMinutes + "; To Start new Subsciption");

                        // Only keys flagged both Reactive and OfflineActivation are rechecked. A
                        // network, system or other result code leads to an online validation, and
                        // a valid answer leads to TryActivate.
                        if (key.Reactive == true && key.OfflineActivation == true)
                        {
                            //may by not accessible right now. Must be accessed online
                            error = ToLicenseError(key.ProductKey, out ResultCode resultCode_1);
                            if (resultCode_1 == ResultCode.E_INET || resultCode_1 == ResultCode.SYSTEM_ERROR || resultCode_1 == ResultCode.OTHER)
                            {
                                bool futu = await IsValidProductKeyAsync(key.ProductKey);
                                if (futu == true)
                                {
                                    flag2 = TryActivate(productKey); // make sure paket is activated
                                }
                            }
                        }
                    }
                    else
                    {
                        // Taken when the key file is absent at this second check; the expiration
                        // date is cleared as well.
                        error = LicenseError.KEY_NOT_FOUND;
                        LicenseInformation.LicenseKeyExpirationDate = new DateTime?();
                    }
                }
                else
                    LicenseInformation.Error = LicenseError.KEY_NOT_FOUND;
            }
            else
            {
                // The key returned here is dereferenced at once, so a registered key must exist
                // for a product key that reports an error.
                RegisterXmlKey key = RegisterXmlKey.GetRegisteredKey(productKey, out _);

                // Continues only when the stored status of the key is not OK.
                if (LicenseInformation.GetError(key.ProductKey) != ResultCode.OK)
                {
                    error = ToLicenseError(productKey);
                    bool iso = LicenseInformation.IsNone(error);
                    if (iso)
                    {
                        flag1 = base.TryActivate(productKey, out error);
                        if (flag1)
                        {
                            error = ToLicenseError(key.ProductKey);
                        }
                        if (flag1 && flag1 == true)
                        {
                            // The product key serves as both device and name. When registration
                            // fails, activation is retried only if the HAS_ACTIVATION_DATA bit is
                            // clear, and flag1 ends as false either way.
                            flag1 = AddActivatedDevice(key.ProductKey, key.ProductKey);
                            if (flag1 == false)
                            {
                                // Bitwise test of a single flag inside the combined error value.
                                if ((error & LicenseError.HAS_ACTIVATION_DATA) != LicenseError.HAS_ACTIVATION_DATA)
                                {
                                    flag1 = base.TryActivate(productKey, out error);
                                }
                                flag1 = false;
                            }

                            error = ToLicenseError(key.ProductKey);
                            // For keys not activated offline, four states trigger an online
                            // validation and, if it passes, another activation: grace period over,
                            // key not activated, clock not syncing, or HAS_ACTIVATION_DATA.
                            if (flag1 && key.OfflineActivation == false)
                            {
                                error = ToLicenseError(key.ProductKey);
                                ToLicenseError(key.ProductKey, out ResultCode resultCode);
                                if (resultCode == ResultCode.CODE_GRACE_PERIOD_OVER || resultCode == ResultCode.E_KEY_NOT_ACTIVATED || error == LicenseError.OS_CLOCK_NOT_SYNCING || error == LicenseError.HAS_ACTIVATION_DATA)
                                {
                                    bool futu = await IsValidProductKeyAsync(key.ProductKey);
                                    if (futu == true)
                                    {
                                        flag1 = base.TryActivate(productKey); // make sure paket is activated
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The task yields true whenever the lambda finishes; callers learn the real outcome
            // from LicenseInformation.
            return await Task.FromResult(true);
        });
    }
    #endregion
}
