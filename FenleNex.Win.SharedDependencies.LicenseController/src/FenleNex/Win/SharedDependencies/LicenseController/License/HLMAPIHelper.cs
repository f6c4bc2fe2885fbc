/*
 * Manages a license and the devices under it through a remote HTTP API, using a bearer token kept
 * in static fields. Every method shares _accessToken: most call IssueAccessToken first when it is
 * null, and on a 401 response they clear it and retry, so the retry gets a fresh token. SetUrls
 * must run before the calls that build addresses from _tokenUrl or _licensesUrl. GetLicense
 * matches an activation to the stored name and product key and caches the result for 30 minutes.
 * GetDevices and SetRemoteLicenseAttachment then read that cached license, and the flag methods
 * send key-value commands to each device it lists.
 */
using Newtonsoft.Json;
using FenleNex.Utilities;
using FenleNex.Utilities.Startup;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    internal static partial class HLMAPIHelper
    {
        /// <summary>
        /// Receives error messages from every catch block; a failing call is logged and turned into
        /// a false, null or empty result rather than thrown.
        /// </summary>
        private static readonly log4net.ILog _logger;
        private static readonly HttpClient _httpClient;
        private static readonly string _hLMFeatureFlags;
        /// <summary>
        /// Used as the client secret when requesting a token, and compared with the second
        /// comma-separated field of each decrypted activation key.
        /// </summary>
        private static string _productKey;
        /// <summary>
        /// Used as the client ID when requesting a token, and compared with the first
        /// comma-separated field of each decrypted activation key.
        /// </summary>
        private static string _name;
        /// <summary>
        /// Shared by every request; null means no token is held, and the request methods test it
        /// before sending and reset it after a 401.
        /// </summary>
        private static string _accessToken;
        /// <summary>
        /// The cached license from GetLicense, stamped with its own expiresOn; GetDevices and
        /// SetRemoteLicenseAttachment read it without fetching it.
        /// </summary>
        private static HLMLicense _hLMLicense;
        /// <summary>
        /// Serves as both the activation list endpoint and the base for SetActivationState, which
        /// appends the activation ID and state to it.
        /// </summary>
        private static string _tokenUrl;
        /// <summary>
        /// Activation and license reference IDs are appended directly, so any path separator has to
        /// be part of the stored value.
        /// </summary>
        private static string _licensesUrl;
        /// <summary>
        /// Sends a command that sets the key SF_LICENSE_UPDATED to 1 on one device. Returns true
        /// for any success status and false for other failures or exceptions. After a 401 the token
        /// is cleared and the method calls itself, so the null check at the top issues a new token
        /// before the retry.
        /// </summary>
        private static async Task<bool> SetLicenseUpdatedFlag(string device_id)
        {
            if (_accessToken is null) await IssueAccessToken(_name, _productKey);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"https://mdm-tenant.example/api/mm/sendCommand/{device_id}");
                request.Headers.Add("Authorization", $"Bearer {_accessToken}");

                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    c = "suremdm.setcustomkvpair",
                    dc = new { key = "SF_LICENSE_UPDATED", value = 1 },
                    t = 1
                });
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                request.Content = content;

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _accessToken = null;
                        return await SetLicenseUpdatedFlag(device_id);
                    }
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error sending command to the device: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Mirrors SetLicenseUpdatedFlag but sends a delete command for the same key, with the same
        /// 401 retry and the same true or false results.
        /// </summary>
        private static async Task<bool> DeleteLicenseUpdatedFlag(string device_id)
        {
            if (_accessToken is null) await IssueAccessToken(_name, _productKey);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"https://mdm-tenant.example/api/mm/sendCommand/{device_id}");
                request.Headers.Add("Authorization", $"Bearer {_accessToken}");

                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    c = "suremdm.deletecustomkvpair",
                    dc = new { key = "SF_LICENSE_UPDATED" },
                    t = 1
                });
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                request.Content = content;

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _accessToken = null;
                        return await DeleteLicenseUpdatedFlag(device_id);
                    }
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error sending command to the device: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Asks every device from GetDevices for its flag, one request after another, and keeps the
        /// IDs in device order. A failed or empty device lookup gives an empty list, never null.
        /// </summary>
        private static async Task<List<string>> GetUpdatedDeviceIds()
        {
            var devices = await GetDevices();
            if (devices is null || devices.Count == 0) return new();
            var returnList = new List<string>();
            foreach (var device in devices)
            {
                // GetLicenseUpdatedFlag returns true for any success status without reading the
                // response body, so this condition follows whether the request succeeded.
                if (await GetLicenseUpdatedFlag(device.ID)) returnList.Add(device.ID);
            }
            return returnList;
        }
        /// <summary>
        /// Requests a token with the client-credentials grant, sending name as the client ID and
        /// productKey as the secret. The access_token value from the JSON reply goes into the
        /// shared field. A non-success status throws from EnsureSuccessStatusCode and lands in the
        /// catch, which logs it and returns false.
        /// </summary>
        private static async Task<bool> ObtainAccessToken(string name, string productKey)
        {
            try
            {
                var keyValuePairs = new List<KeyValuePair<string, string>>
                 {
                     new KeyValuePair<string, string>("grant_type", "client_credentials"),
                     new KeyValuePair<string, string>("scope", "mdm"),
                     new KeyValuePair<string, string>("client_id", name),
                     new KeyValuePair<string, string>("client_secret", productKey),
                 };

                var formContent = new FormUrlEncodedContent(keyValuePairs);
                var response = await _httpClient.PostAsync("https://api.42gears.com/cloud/connectwise/YOUR_PARTNER_ID/token", formContent);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                var json = JsonConvert.DeserializeObject<dynamic>(content);
                _accessToken = json.access_token;

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Error obtaining access token for license assignment - {e.Message}");
                return false;
            }
        }
        /// <summary>
        /// Lists the activations from _tokenUrl. Here the token check is inside the try, so a
        /// failure while issuing the token is logged too. On an exception the result is null, not
        /// an empty list, and GetLicense checks for both.
        /// </summary>
        private static async Task<List<HLMActivation>> GetActivations()
        {
            try
            {
                if (_accessToken is null) await IssueAccessToken(_name, _productKey);
                var request = new HttpRequestMessage(HttpMethod.Post, _tokenUrl);
                request.Headers.Add("Authorization", $"Bearer {_accessToken}");

                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _accessToken = null;
                    // The token was just cleared, so the recursive call issues a new one before it
                    // resends.
                    return await GetActivations();
                }

                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<HLMActivation>>(content);
            }
            catch (Exception e)
            {
                _logger.Error($"Exception getting current devices - {e.Message}");
                return null;
            }
        }
        /// <summary>
        /// Sends the get command for SF_LICENSE_UPDATED to one device with PostAsync, so no
        /// Authorization header is added here. The result shows only whether the request succeeded:
        /// true for any success status, false otherwise.
        /// </summary>
        private static async Task<bool> GetLicenseUpdatedFlag(string device_id)
        {
            if (_accessToken is null) await IssueAccessToken(_name, _productKey);
            try
            {
                var url = $"https://mdm-tenant.example/api/mm/sendCommand/{device_id}";

                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    c = "suremdm.getcustomkvpair",
                    dc = new { key = "SF_LICENSE_UPDATED"  },
                    t = 1
                });
                HttpContent content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(url, content);

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _accessToken = null;
                        return await GetLicenseUpdatedFlag(device_id); 
                    }
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error getting kvp from device: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Must run before the methods that build requests from these fields, since they are
        /// concatenated as they are and null gives a wrong address.
        /// </summary>
        private static void SetUrls(string tokenUrl, string licensesUrl)
        {
            _tokenUrl = tokenUrl;
            _licensesUrl = licensesUrl;
        }
        /// <summary>
        /// Returns the cached license when it exists, has not expired and fetch is false; otherwise
        /// it looks up the matching activation and downloads its customer license.
        /// </summary>
        private static async Task<HLMLicense> GetLicense(bool fetch = false)
        {
            if (_hLMLicense is not null && _hLMLicense.expiresOn > DateTime.Now && fetch == false) return _hLMLicense;

            List<HLMActivation> licences = await GetActivations();

            // No activations, or a failed lookup, yields null without any further request.
            if (licences is null || licences.Count == 0) return null;

            HLMActivation license = new HLMActivation();

            int i = 0;
            bool licenseFound = false;
            // Each activation key is decrypted and split on commas, and it must hold at least two
            // fields. The loop stops at the first key whose fields equal _name and _productKey, so
            // license holds the match. With three activations and a match at index 1, the loop
            // ends with i = 2, licenseFound true and license = licences[1].
            do
            {
                license = licences[i];
                string decryptedLicense = AESGenerator.Decrypt(license.ActivationKey);

                string[] split = decryptedLicense.Split(',');

                if (split[0] == _name && split[1] == _productKey) licenseFound = true;
                i++;
            } while (i < licences.Count && !licenseFound);

            // The loop ends only on a match or after every entry, so this returns null exactly
            // when no key matched, for example with three entries and i = 3.
            if (i == licences.Count && !licenseFound) return null;
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_licensesUrl}{license.ActivationId}/customer");
            request.Headers.Add("Authorization", $"Bearer {_accessToken}");

            var response = await _httpClient.SendAsync(request);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = null;
                // The retry passes no argument, so it acts like an unforced call and may return a
                // still-valid cached license instead of fetching again.
                return await GetLicense();
            }

            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();

            var newLicense = JsonConvert.DeserializeObject<HLMLicense>(content);

            // The expiry is set locally, so the cache lasts 30 minutes from this fetch whatever
            // the server returns.
            newLicense.expiresOn = DateTime.Now.AddMinutes(30);
            _hLMLicense = newLicense;

            return _hLMLicense;
        }
        /// <summary>
        /// Posts to _tokenUrl followed by the activation ID and the lowercased flag, for example
        /// ".../abc/true". Success returns soft_delete and failure returns its opposite, so a
        /// caller requesting true sees true only if the server accepted it.
        /// </summary>
        private static async Task<bool> SetActivationState(string activationId, bool soft_delete)
        {
            if (_accessToken is null) await IssueAccessToken(_name, _productKey);
            try
            {
                string url = _tokenUrl + $"{activationId}/{soft_delete.ToString().ToLower()}";
                var request = new HttpRequestMessage(HttpMethod.Post, url);

                request.Headers.Add("Authorization", $"Bearer {_accessToken}");

                var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    return soft_delete;
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _accessToken = null;
                    return await SetActivationState(activationId, soft_delete);
                }
                return !soft_delete;
            }
            catch (Exception e)
            {
                _logger.Error($"Error activating license: {e.Message}");
                return !soft_delete;
            }
        }
        /// <summary>
        /// Posts a client-credentials token request that carries only grant_type, stores the
        /// returned access_token, and returns true. A failure is logged and gives false.
        /// </summary>
        private static async Task<bool> UpdateContactInformation(LicenseInformation licenseInformation, string Email, string FirstName, string LastName)
        {
            try
            {
                var keyValuePairs = new List<KeyValuePair<string, string>>
                 {
                     new KeyValuePair<string, string>("grant_type", "client_credentials")
                 };

                var formContent = new FormUrlEncodedContent(keyValuePairs);
                var response = await _httpClient.PostAsync("https://api.42gears.com/cloud/connectwise/YOUR_PARTNER_ID/token", formContent);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                var json = JsonConvert.DeserializeObject<dynamic>(content);
                _accessToken = json.access_token;

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Error obtaining access token for changing contact information - {e.Message}");
                return false;
            }
        }
        /// <summary>
        /// Does the same token request as UpdateContactInformation with only grant_type, storing
        /// access_token and returning true on success and false after logging a failure.
        /// </summary>
        private static async Task<bool> GetFeatureFlags()
        {
            try
            {
                var keyValuePairs = new List<KeyValuePair<string, string>>
                 {
                     new KeyValuePair<string, string>("grant_type", "client_credentials")
                 };

                var formContent = new FormUrlEncodedContent(keyValuePairs);
                var response = await _httpClient.PostAsync("https://api.42gears.com/cloud/connectwise/YOUR_PARTNER_ID/token", formContent);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                var json = JsonConvert.DeserializeObject<dynamic>(content);
                _accessToken = json.access_token;

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Error obtaining access token for getting feature flags - {e.Message}");
                return false;
            }
        }
        /// <summary>
        /// Does the same token request as ObtainAccessToken but takes the credentials from the
        /// stored _name and _productKey.
        /// </summary>
        private static async Task<bool> ActivateLicense()
        {
            try
            {
                var keyValuePairs = new List<KeyValuePair<string, string>>
                 {
                     new KeyValuePair<string, string>("grant_type", "client_credentials"),
                     new KeyValuePair<string, string>("scope", "mdm"),
                     new KeyValuePair<string, string>("client_id", _name),
                     new KeyValuePair<string, string>("client_secret", _productKey),
                 };

                var formContent = new FormUrlEncodedContent(keyValuePairs);
                var response = await _httpClient.PostAsync("https://api.42gears.com/cloud/connectwise/YOUR_PARTNER_ID/token", formContent);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                var json = JsonConvert.DeserializeObject<dynamic>(content);
                _accessToken = json.access_token;

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Error obtaining access token for activating license - {e.Message}");
                return false;
            }
        }
        /// <summary>
        /// Posts to the attach or detach endpoint of the first license reference in the cached
        /// license, using the same result rule as SetActivationState: soft_delete on success, its
        /// opposite on failure.
        /// </summary>
        private static async Task<bool> SetRemoteLicenseAttachment(bool soft_delete)
        {
            // With no cached license nothing is sent, and the requested state is returned as if it
            // had been applied.
            if (_hLMLicense is null) return soft_delete;
            if (_accessToken is null) await IssueAccessToken(_name, _productKey);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_licensesUrl}{_hLMLicense.licenses[0].licenseRefId}/{(soft_delete ? "detach" : "attach")}");
                request.Headers.Add("Authorization", $"Bearer {_accessToken}");
                var content = new StringContent("", Encoding.UTF8, "application/json");
                request.Content = content;

                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _accessToken = null;
                    return await SetRemoteLicenseAttachment(soft_delete);
                }

                response.EnsureSuccessStatusCode();
                return soft_delete;
            }
            catch (Exception e)
            {
                _logger.Error($"Error {(soft_delete ? "activating" : "deactivating")} license remotely - {e.Message}");
                return !soft_delete;
            }
        }

        /// <summary>
        /// Fetches the devices whose name matches the cached customer UUID, following pages until
        /// the reported counts are covered. _hLMLicense must already be loaded: it is dereferenced
        /// before the try, so a null license throws to the caller.
        /// </summary>
        private static async Task<List<HLMDevice>> GetDevices()
        {
            if (_accessToken is null) await IssueAccessToken(_name, _productKey);
            // A blank UUID returns an empty list without a request.
            if (string.IsNullOrWhiteSpace(_hLMLicense.UUID)) return new();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "https://api.42gears.com/customer/mcm/cloud/connectwise/YOUR_PARTNER_ID/getDevices");
                request.Headers.Add("x-forty2-partner-id", "YOUR_PARTNER_ID");
                request.Headers.Add("Authorization", $"Bearer {_accessToken}");
                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    filterReq = new { search = new { name = _hLMLicense.customer.uuid } }
                });
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                request.Content = content;

                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _accessToken = null;
                    return await GetDevices();
                }

                response.EnsureSuccessStatusCode();
                var responseContent = await response.Content.ReadAsStringAsync();
                var root = JsonConvert.DeserializeObject<HLMResponse>(responseContent);
                int skip = 0;

                // Paging continues while thisPage times pageSize is below totalResults, and skip
                // grows by 50 each round. If the server reports page 1, size 50 and 120 results,
                // the loop asks for skip 50 and then skip 100, and stops when 3 times 50 reaches
                // 120.
                while (root.thisPage*root.pageSize < root.totalResults)
                {
                    skip = skip + 50;
                    request = new HttpRequestMessage(HttpMethod.Post, "https://api.42gears.com/customer/mcm/cloud/connectwise/YOUR_PARTNER_ID/getDevices");
                    request.Headers.Add("x-forty2-partner-id", "YOUR_PARTNER_ID");
                    request.Headers.Add("Authorization", $"Bearer {_accessToken}");
                    jsonPayload = JsonConvert.SerializeObject(new
                    {
                        filterReq = new { search = new { name = _hLMLicense.customer.uuid }, skip = skip }
                    });
                    content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    request.Content = content;

                    response = await _httpClient.SendAsync(request);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _accessToken = null;
                        // A 401 during paging restarts the whole lookup from the first page,
                        // dropping the items already gathered.
                        return await GetDevices();
                    }

                    response.EnsureSuccessStatusCode();
                    responseContent = await response.Content.ReadAsStringAsync();
                    var root_moder = JsonConvert.DeserializeObject<HLMResponse>(responseContent);
                    // The items gathered so far are joined with the new page, then root takes the
                    // new page's counters so the next loop test uses the latest page number.
                    var newElements = root.items.Concat(root_moder.items).ToList();
                    root = root_moder;
                    root.items = newElements;
                }

                return root.items;
            }
            catch (Exception e)
            {
                _logger.Error($"Error getting devices under device group - {e.Message}");
                // Errors give an empty list, not null, so callers can iterate the result directly.
                return new();
            }
        }
        /// <summary>
        /// Reports only whether a token is held, not whether the server still accepts it.
        /// </summary>
        private static bool HasAccessToken()
        {
            return _accessToken is not null;
        }
        /// <summary>
        /// Sends a bulk custom-property request for one device with no value field. After a 401 it
        /// issues a new token and resends the same content once rather than recursing. A 422
        /// response returns false, and other failures throw into the catch, which logs them.
        /// </summary>
        private static async Task<bool> ClearDeviceProperty(string device_id, string name)
        {
            try
            {
                var url = "https://mdm-tenant.example/api/mm/bulkSetCustomProperty";

                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    devices = new[] { device_id},
                    property = name,
                });
                HttpContent content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(url, content);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _accessToken = null;
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.PostAsync(url, content);
                }

                if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                {
                    return false;
                }

                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error setting device property: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Sets the custom property named by model to "Applied" on one device. A 401 clears the
        /// token and recurses, a 422 returns false, and any other non-success status is logged and
        /// returns false.
        /// </summary>
        private static async Task<bool> SetDevicePropertyApplied(string model, string device_id)
        {
             if (_accessToken is null) await IssueAccessToken(_name, _productKey);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"https://mdm-tenant.example/api/mm/bulkSetCustomProperty");
                request.Headers.Add("Authorization", $"Bearer {_accessToken}");

        var jsonPayload = JsonConvert.SerializeObject(new
        {
            devices = new[] { device_id },
            property = model,
            value =  "Applied",
        });
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                request.Content = content;

                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _accessToken = null;
                    return await SetDevicePropertyApplied(model, device_id);
                }

                if (response.StatusCode == HttpStatusCode.UnprocessableEntity) 
                {
                    return false;
                }

                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error setting device property: {ex.Message}");
                return false;
            }
        }
    }
}
