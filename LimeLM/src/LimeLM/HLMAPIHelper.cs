/*
 * Wraps the license manager REST API in static async methods that share one HttpClient and
 * process-wide token state. IssueAccessToken must succeed first. It posts the name and product
 * key, sets the Bearer header, and stores the credentials and the parsed HLMLicense. Every license
 * endpoint then builds its URL from that license's Id. Each endpoint method answers a 401 by
 * re-issuing a token with the stored credentials and retrying once. Errors are caught and logged
 * inside each method and reported as false or a null list, while RevokeAccessToken deletes the
 * token and clears the stored state whatever the outcome.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OffShootSettings;
using Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    /// <summary>
    /// Static client for the license manager API. All state is process-wide: one HttpClient, one
    /// token, one cached license, so concurrent callers share and overwrite the same headers and
    /// fields.
    /// </summary>
    public static class HLMAPIHelper
    {
        /// <summary>
        /// Named after the declaring type, so every entry from this class is logged under that
        /// type's name.
        /// </summary>
        private static readonly ILog _logger;

        /// <summary>
        /// Shared by every method. Its default headers are the only place the Bearer token lives,
        /// so any call sees whatever the last IssueAccessToken left there.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Fixed once in the static constructor and added to the default headers on each successful
        /// token issue.
        /// </summary>
        private static readonly string _hLMFeatureFlags;

        /// <summary>
        /// Kept with _name so that a 401 retry or GetLicense can re-issue a token without the
        /// caller supplying credentials again.
        /// </summary>
        private static string _productKey;
        private static string _name;

        /// <summary>
        /// Only a fully successful IssueAccessToken sets this, and only RevokeAccessToken clears
        /// it. A later failed issue leaves the old value in place even though the headers were
        /// already cleared.
        /// </summary>
        private static string _accessToken;
        /// <summary>
        /// Read by GetLicense as a cache and used for the Id in every license URL. While it is
        /// null, the endpoint methods throw on .Id inside their try blocks and report failure.
        /// </summary>
        private static HLMLicense _hLMLicense;
        /// <summary>
        /// True from the first successful issue until a revoke. It reflects the stored field, not
        /// what the HttpClient headers currently hold.
        /// </summary>
        public static bool AccessTokenIssued => _accessToken != null;

        /// <summary>
        /// The HttpClient is created once and reused for every call; its default headers carry the
        /// credentials, so they are rebuilt by IssueAccessToken rather than per request.
        /// </summary>
        static HLMAPIHelper()
        {
            // GetCurrentMethod inside a static constructor yields the constructor itself, so
            // DeclaringType is HLMAPIHelper.
            _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // HttpClient.Timeout may only be changed before the first request is sent. Setting it
            // in the static constructor guarantees that order.
            _httpClient = new HttpClient();

            // Sent as the X-Features header only after a token has been issued.
            _hLMFeatureFlags = "offshoot,floating";

            // Every request, including the retry after re-authentication, is bounded separately by
            // this timeout; a timeout surfaces as an exception and is caught by the generic
            // handler.
            _httpClient.Timeout = TimeSpan.FromSeconds(10); // ten-second timeout
        }

        /// <summary>
        /// Issues an Access Token that is required to perform any operations on the License Manager data.
        /// </summary>
        public static async Task<bool> IssueAccessToken(string name, string productKey)
        {
            // Results go into locals first and are copied to the shared fields only after every
            // step has succeeded, so a partial failure does not overwrite the stored state.
            var success = false;
            string accessToken = null;
            HLMLicense hLMLicense = null;

            // A missing setting becomes an empty string, so the post fails and is logged instead
            // of throwing a null argument error.
            var API_LICENSE_MANAGER_TOKENS = SettingProvider.Instance.API_LICENSE_MANAGER_TOKENS ?? "";
            // Everything from clearing the headers onward is inside the try. A failure at any step
            // therefore leaves the client without a Bearer header but with the new X-Authorization
            // header.
            try
            {
                // Clearing all default headers also drops the old Bearer token and X-Features
                // header, so the token request is sent with only the X-Authorization signature.
                _httpClient.DefaultRequestHeaders.Clear();
                // Clear removed the Accept header as well, so it is added back before the token
                // request.
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Only this dictionary goes to the signature helper. The request body is
                // serialised separately, so both must list the same name and productKey values.
                var dic = new Dictionary<string, string> { { "name", name }, { "productKey", productKey } };

                // The signature is computed over the same name and productKey pair that is sent in
                // the body.
                _httpClient.DefaultRequestHeaders.Add("X-Authorization", SecurityHelper.CreateAuthenticationHeader(dic));

                // Serialised as {"name":…,"productKey":…}, with property names exactly as the
                // anonymous type spells them.
                var data = new { name, productKey };
                HttpContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                HttpResponseMessage response =
                    await _httpClient.PostAsync(API_LICENSE_MANAGER_TOKENS, content);

                // A non-success status throws HttpRequestException here, so a rejected key returns
                // false.
                response.EnsureSuccessStatusCode();

                // The body is read once as a string and parsed again for each node that is
                // extracted below.
                var json = await response.Content.ReadAsStringAsync();

                // A missing "data" or "token" node throws here and aborts the whole issue, unlike
                // the device lists below.
                accessToken = JObject.Parse(json).SelectToken("data")["token"]
                    .Value<string>();

                // If "additional_data" or "license_details" is absent, SelectToken returns null
                // and the chained call throws NullReferenceException, which the generic handler
                // catches. If license_details is a JSON null, hLMLicense becomes null and the
                // assignments in the inner catch blocks throw as well.
                hLMLicense = JObject.Parse(json).SelectToken(path: "additional_data")
                    .SelectToken("license_details").ToObject<HLMLicense>();
                // Device lists are optional in the response; a missing or malformed list sets the
                // property to null instead of failing the token issue.
                try
                {
                    hLMLicense.AllowedDevices = JObject.Parse(json).SelectToken(path: "additional_data")
                        .SelectToken("allowed_devices").ToObject<List<string>>();
                }
                catch
                {
                    // Reached on a missing node as well as on a type mismatch. HLMLicense.ToString
                    // then prints the list as "null".
                    hLMLicense.AllowedDevices = null;
                }

                try
                {
                    hLMLicense.ActivatedDevices = JObject.Parse(json).SelectToken(path: "additional_data")
                        .SelectToken("activated_devices").ToObject<List<HLMDevice>>();
                }
                catch
                {
                    // Same fallback as AllowedDevices, so callers must expect either device list
                    // to be null after a successful issue.
                    hLMLicense.ActivatedDevices = null;
                }

                // Authorization and X-Features are set only after parsing succeeded, so a failed
                // issue leaves the client with no Bearer header at all.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // Add rather than assignment, but the Clear at the start of this call ensures only
                // one X-Features value is present.
                _httpClient.DefaultRequestHeaders.Add("X-Features", _hLMFeatureFlags);

                // These four assignments run only after parsing and header setup have succeeded.
                // They are the state that later retries and GetLicense depend on.
                _accessToken = accessToken;
                _productKey = productKey;
                _name = name;

                _hLMLicense = hLMLicense;

                // Reaching this line is the only way IssueAccessToken returns true.
                success = true;
            }
            catch (HttpRequestException e)
            {
                // The specific handlers come before the generic one, as C# requires. A timeout is
                // not an HttpRequestException, so it lands in the last handler.
                _logger.Error("HttpRequest Exception in IssueAccessToken: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in IssueAccessToken: " + e.Message);
            }

            // The license is logged even on failure, where it may be partly parsed or null.
            _logger.Debug($"IssueAccessToken: {success}");
            // HLMLicense.ToString omits Key, so this debug line does not log the product key.
            var s = hLMLicense == null ? "null" : hLMLicense.ToString();
            _logger.Debug("HLMLicense (fetched): " + s);

            // A false result leaves the previous token, credentials and license fields untouched.
            return success;
        }

        /// <summary>
        /// Deletes the Access Token and resets HLMLicense.
        /// </summary>
        public static async Task<bool> RevokeAccessToken()
        {
            // Stays false unless the server answers 2xx, or answers 401 as described below.
            var success = false;

            // Uses the same URL that IssueAccessToken posts to, here with DELETE. The request is
            // authenticated by whatever Bearer header is currently on the client.
            var API_LICENSE_MANAGER_TOKENS = SettingProvider.Instance.API_LICENSE_MANAGER_TOKENS ?? "";
            try
            {
                HttpResponseMessage response =
                    await _httpClient.DeleteAsync(API_LICENSE_MANAGER_TOKENS);

                // A 401 means there was no valid token to delete, which counts as success; it also
                // falls through to EnsureSuccessStatusCode, which throws and leaves success false.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Debug level, because this case is not treated as an error.
                    _logger.Debug("RevokeAccessToken: No Access Token");
                    success = true;
                }

                // On a 401 this throws, but success was already set to true above and the catch
                // does not reset it, so the method logs an error and still returns true.
                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in RevokeAccessToken: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in RevokeAccessToken: " + e.Message);
            }
            finally
            {
                // Runs on every path, so local state is always cleared. The HttpClient default
                // headers are not touched here and still carry the last Bearer token and
                // X-Features.
                _accessToken = null;
                _productKey = null;
                _name = null;
                _hLMLicense = null;
            }

            _logger.Debug($"RevokeAccessToken: {success}");

            // AccessTokenIssued is false after this call whatever value is returned.
            return success;
        }

        /// <summary>
        /// Fetches licence
        /// </summary>
        public static async Task<HLMLicense> GetLicense(bool fetch = false)
        {
            // The cache is used only when a license is held and a refresh was not requested. fetch
            // = true always goes to the server.
            if (_hLMLicense != null && fetch == false)
            {
                // Inside this branch _hLMLicense is known to be non-null, so the "null" branch is
                // never taken.
                var s = _hLMLicense == null ? "null" : _hLMLicense.ToString();
                _logger.Debug("HLMLicense (cached): " + s);
                return _hLMLicense;
            }

            // Cleared first so a failed refresh returns null instead of stale data.
            _hLMLicense = null;

            // The boolean result is ignored. The outcome is read from _hLMLicense, which
            // IssueAccessToken sets only on success. Without an earlier successful issue, _name
            // and _productKey are still null here.
            await IssueAccessToken(_name, _productKey);

            // Returns null if the re-issue failed, because the field was cleared before the call.
            return _hLMLicense;
        }

        /// <summary>
        /// Updates license model with a device_id.
        /// </summary>
        public static async Task<bool> UpdateLicenseModel(string model, string device_id)
        {
            // Returned as false whenever no status path below sets it, including any exception.
            var success = false;
            try
            {
                // Example: with license Id "42" the URL is the configured licenses base +
                // "/42/licensing". If no license is held, .Id throws NullReferenceException and
                // the method returns false.
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/licensing";

                // Sent as {"model":…,"device_id":…}.
                var data = new { model, device_id };
                HttpContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8,
                    "application/json");

                // The same content object is sent again on the retry after a 401.
                HttpResponseMessage response = await _httpClient.PatchAsync(url, content);

                // A 401 is taken as an expired token: one re-issue and one retry, never more.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The re-issue's result is ignored. If it fails, its header Clear has removed
                    // the Bearer token, so the retry goes out without one and its status decides
                    // the result.
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.PatchAsync(url, content);
                }

                // 422 is treated as success, so a rejected update is not reported as a failure.
                if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    // Returns before EnsureSuccessStatusCode, so this debug line, not the one at
                    // the end, records the result.
                    success = true;
                    _logger.Debug($"AddAllowedDevice: {success}");
                    return success;
                }

                // Any other non-2xx status, including a second 401, throws here and yields false.
                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in UpdateLicenseModel: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in UpdateLicenseModel: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in UpdateLicenseModel: " + e.Message);
            }

            _logger.Debug($"UpdateLicenseModel: {success}");

            return success;
        }

        /// <summary>
        /// Fetches the activations of the current license
        /// </summary>
        public static async Task<List<HLMActivation>> GetActivations()
        {
            // Null signals any failure. An empty list means the server returned an empty "data"
            // array.
            List<HLMActivation> activations = null;
            try
            {
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/activations";

                // Same 401 handling as the other endpoint methods: one re-issue with the stored
                // credentials, then one retry.
                HttpResponseMessage response = await _httpClient.GetAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.GetAsync(url);
                }

                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                // A missing "data" node makes SelectToken return null and ToObject throw, so the
                // method returns null rather than an empty list.
                activations = JObject.Parse(json).SelectToken(path: "data")
                    .ToObject<List<HLMActivation>>();
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in GetActivations: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in GetActivations: " + e.Message);
            }

            return activations;
        }

        /// <summary>
        /// Deactivates an activation and removes the activated device
        /// </summary>
        public static async Task<bool> RemoveActivation(string activationId, bool soft_delete)
        {
            var success = false;
            try
            {
                // Example: license Id "42" and activationId "a1" give the licenses base +
                // "/42/activations/a1". activationId is inserted exactly as passed.
                var API_LICENSE_MANAGER_LICENSES_ACTIVATIONS = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES + $"/{_hLMLicense.Id}" + "/activations";

                var url = $"{API_LICENSE_MANAGER_LICENSES_ACTIVATIONS}/{activationId}";

                // Body {"soft_delete":true} or {"soft_delete":false}. Sending it is the reason a
                // hand-built request is used here.
                HttpContent content =
                    new StringContent(JsonConvert.SerializeObject(new { soft_delete }), Encoding.UTF8,
                        "application/json");

                // HttpClient.DeleteAsync has no overload that takes content, so the DELETE is
                // built as an HttpRequestMessage. SendAsync still applies the client's default
                // headers.
                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Delete,
                    RequestUri = new Uri(url),
                    Content = content
                };

                HttpResponseMessage response = await _httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    // A request message can be sent only once, so the retry builds a new one
                    // around the same content.
                    request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Delete,
                        RequestUri = new Uri(url),
                        Content = content
                    };
                    response = await _httpClient.SendAsync(request);
                }

                // A non-2xx status throws here and leaves success false.
                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in RemoveActivation: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in RemoveActivation: " + e.Message);
            }

            _logger.Debug($"RemoveActivation: {success}");

            return success;
        }

        /// <summary>
        /// Deactivates all activations of the current license
        /// </summary>
        public static async Task<bool> RemoveAllActivations(bool soft_delete)
        {
            var success = false;
            try
            {
                // Same URL that GetActivations reads, but sent as a DELETE with a body. This acts
                // on all activations of the license rather than one.
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/activations";
                HttpContent content =
                    new StringContent(JsonConvert.SerializeObject(new { soft_delete }), Encoding.UTF8,
                        "application/json");

                // The retry below rebuilds this request for the same reason as in
                // RemoveActivation.
                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Delete,
                    RequestUri = new Uri(url),
                    Content = content
                };

                HttpResponseMessage response = await _httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Delete,
                        RequestUri = new Uri(url),
                        Content = content
                    };
                    response = await _httpClient.SendAsync(request);
                }

                // Unlike the single-item removals, a 404 gets no special case here and is reported
                // as failure.
                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in RemoveAllActivations: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in RemoveAllActivations: " + e.Message);
            }

            _logger.Debug($"RemoveAllActivations: {success}");

            return success;
        }

        /// <summary>
        /// Fetches allowed devices
        /// </summary>
        public static async Task<List<string>> GetAllowedDevices()
        {
            // Null means failure, as in GetActivations.
            List<string> devices = null;
            try
            {
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/allowed_devices";

                HttpResponseMessage response = await _httpClient.GetAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.GetAsync(url);
                }

                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                // Allowed devices deserialise as plain strings, unlike activated devices, which
                // are HLMDevice objects.
                devices = JObject.Parse(json).SelectToken(path: "data")
                    .ToObject<List<string>>();
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in GetAllowedDevices: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in GetAllowedDevices: " + e.Message);
            }

            return devices;
        }

        /// <summary>
        /// Add allowed devices
        /// </summary>
        public static async Task<bool> AddAllowedDevice(string device_id)
        {
            var success = false;
            try
            {
                // Posts to the same URL that GetAllowedDevices reads.
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/allowed_devices";

                // Sent as {"device_id":…}.
                var data = new { device_id };
                HttpContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8,
                    "application/json");

                HttpResponseMessage response = await _httpClient.PostAsync(url, content);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.PostAsync(url, content);
                }

                // A 422 is reported as success and returns before EnsureSuccessStatusCode is
                // reached.
                if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    success = true;
                    _logger.Debug($"AddAllowedDevice: {success}");
                    return success;
                }

                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in AddAllowedDevice: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in AddAllowedDevice: " + e.Message);
            }

            _logger.Debug($"AddAllowedDevice: {success}");

            return success;
        }

        /// <summary>
        /// Remove allowed devices
        /// </summary>
        public static async Task<bool> RemoveAllowedDevice(string device_id)
        {
            var success = false;
            try
            {
                // device_id is interpolated into the path as given.
                var url = $"{SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES}/{_hLMLicense.Id}/allowed_devices/{device_id}";

                HttpResponseMessage response = await _httpClient.DeleteAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.DeleteAsync(url);
                }

                // A 404 is reported as success, so removing a device the server does not know
                // returns true.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    success = true;
                    _logger.Debug($"RemoveAllowedDevice: {success}");
                    return success;
                }

                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                // No JsonException handler is needed, since no response body is parsed.
                _logger.Error("HttpRequest Exception in RemoveAllowedDevice: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in RemoveAllowedDevice: " + e.Message);
            }

            _logger.Debug($"RemoveAllowedDevice: {success}");

            return success;
        }

        /// <summary>
        /// Removes all allowed devices
        /// </summary>
        public static async Task<bool> RemoveAllAllowedDevices()
        {
            var success = false;
            try
            {
                // DELETE on the collection URL, with no per-device segment.
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/allowed_devices";

                HttpResponseMessage response = await _httpClient.DeleteAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.DeleteAsync(url);
                }

                // A 404 here is not special-cased and throws.
                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in RemoveAllAllowedDevices: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in RemoveAllAllowedDevices: " + e.Message);
            }

            _logger.Debug($"RemoveAllAllowedDevices: {success}");

            return success;
        }

        /// <summary>
        /// Fetches activated devices
        /// </summary>
        public static async Task<List<HLMDevice>> GetActivatedDevices()
        {
            List<HLMDevice> devices = null;
            try
            {
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/activated_devices";

                HttpResponseMessage response = await _httpClient.GetAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.GetAsync(url);
                }

                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                // Each item's "device_id" maps to HLMDevice.Id through its JsonProperty attribute.
                devices = JObject.Parse(json).SelectToken(path: "data")
                    .ToObject<List<HLMDevice>>();
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in GetActivatedDevices: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in GetActivatedDevices: " + e.Message);
            }

            return devices;
        }

        /// <summary>
        /// Add activated device
        /// </summary>
        public static async Task<bool> AddActivatedDevice(string device_id, string name)
        {
            var success = false;
            try
            {
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/activated_devices";

                // Here name is the device name passed by the caller, not the stored _name used for
                // token issue. The body is {"device_id":…,"name":…}.
                var data = new { device_id, name };
                HttpContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8,
                    "application/json");

                HttpResponseMessage response = await _httpClient.PostAsync(url, content);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.PostAsync(url, content);
                }

                // Same 422 handling as AddAllowedDevice: reported as success without further
                // checks.
                if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    success = true;
                    _logger.Debug($"AddActivatedDevice: {success}");
                    return success;
                }

                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in AddActivatedDevice: " + e.Message);
            }
            catch (JsonException e)
            {
                _logger.Error("JsonException Exception in GetLicense: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in AddActivatedDevice: " + e.Message);
            }

            _logger.Debug($"AddActivatedDevice: {success}");

            return success;
        }

        /// <summary>
        /// Removes an individual activated device using device_id.
        /// </summary>
        public static async Task<bool> RemoveActivatedDevice(string device_id)
        {
            var success = false;
            try
            {
                // Example: license Id "42" and device "d7" give the licenses base +
                // "/42/activated_devices/d7".
                var url = $"{SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES}/{_hLMLicense.Id}/activated_devices/{device_id}";

                HttpResponseMessage response = await _httpClient.DeleteAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.DeleteAsync(url);
                }

                // A 404 returns true, matching RemoveAllowedDevice.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    success = true;
                    _logger.Debug($"RemoveActivatedDevice: {success}");
                    return success;
                }

                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in RemoveActivatedDevice: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in RemoveActivatedDevice: " + e.Message);
            }

            _logger.Debug($"RemoveActivatedDevice: {success}");

            return success;
        }

        /// <summary>
        /// Removes all activated devices.
        /// </summary>
        public static async Task<bool> RemoveAllActivatedDevice()
        {
            var success = false;
            try
            {
                var url = SettingProvider.Instance.API_LICENSE_MANAGER_LICENSES
                          + $"/{_hLMLicense.Id}" + "/activated_devices";

                // Removes every activated device of the license in one DELETE on the collection
                // URL.
                HttpResponseMessage response = await _httpClient.DeleteAsync(url);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.DeleteAsync(url);
                }

                // Any non-2xx status, including 404, throws here and yields false.
                response.EnsureSuccessStatusCode();

                success = true;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("HttpRequest Exception in RemoveActivatedDevice: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Exception in RemoveActivatedDevice: " + e.Message);
            }

            _logger.Debug($"RemoveActivatedDevice: {success}");

            return success;
        }
    }
}
