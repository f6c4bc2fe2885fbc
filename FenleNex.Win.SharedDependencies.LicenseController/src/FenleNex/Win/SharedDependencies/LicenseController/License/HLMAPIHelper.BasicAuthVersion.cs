/*
 * Talks to the HLM web API: it registers a device, creates an activation for a device and product,
 * and lists the activations and devices the server holds. Every method shares one static
 * HttpClient and the static credential fields, so the Authorization header and timeout set by one
 * call stay in force for the next. The create methods first call IssueAccessToken, which asks the
 * canaccess endpoint for permission, and stop if it does not answer True. The list methods go
 * straight to their request and consult it only after a 401. Credentials come from _token, a
 * Base64 "user:password" string that GetEncodingData splits to build a Basic header. Caught
 * failures are logged and recorded as Sentry breadcrumbs, and the method then returns false or
 * null.
 */
using FenleNex.Constants.Constructor;
using Sentry;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenleNex.UpdateController;
using FenleNex.Utilities;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Collections.Generic;
using System.Net;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    /// <summary>
    /// Wrapper for accessing the useful parts of our HLM-API.
    /// Call the SetProductKey(...) method before calling any servicer methods. The methods communicate the product this software
    /// is expecting to use for licences.
    /// </summary>
    internal static class HLMAPIHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Starts null and every method dereferences it, so it must hold a client before any call.
        /// Each request method overwrites DefaultRequestHeaders.Authorization on this shared
        /// instance, so concurrent calls can see each other's header.
        /// </summary>
        private static HttpClient _httpClient = null;

        private static String _productKey = null;
        private static String _name = null;
        /// <summary>
        /// Base64 of "user:password"; GetEncodingData decodes it for Basic auth, and the
        /// GetListOfActivations retry sends it unchanged as a Bearer token.
        /// </summary>
        private static String _token = null;
        private static String _password = null;

        private static Object _oneDay = 0;
        /// <summary>
        /// Milliseconds: IssueAccessToken applies it with TimeSpan.FromMilliseconds, so 300 gives
        /// the shared client a 0.3 second timeout for that request and every later one.
        /// </summary>
        private static int _timeout = 300;

        /// <summary>
        /// Returns true when the access check passes and the server answers with any status other
        /// than 401; the response body is never read. Returns false when the check answers anything
        /// but True or when any exception is thrown.
        /// </summary>
        public static async Task<Boolean> CreateDevice(HLMDevice device)
        {
            Boolean success = false;

            try
            {
                // A false answer skips the request and leaves success false. Errors from the check
                // itself, such as a non-2xx status or the client timeout, are thrown and land in
                // the catch blocks below.
                Boolean result = await IssueAccessToken(_name, _productKey);
                if (result)
                {
                    Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("About to call hlm api - CreateDevice", "CreateDevice", category: "httprequest"));

                    // GetEncodingData returns null for a null, empty or malformed token, so the
                    // .User access then throws NullReferenceException, which the general catch
                    // turns into a false result.
                    string value = _token;
                    string username = GetEncodingData(value).User;
                    string password = GetEncodingData(value).Password;
                    // Re-encodes user:password for the Basic header: a token "dTpw" decodes to
                    // "u:p" and comes back as "dTpw". Encoding.ASCII turns characters outside
                    // ASCII into '?', so for such a token the header no longer matches it.
                    var byteArray = Encoding.ASCII.GetBytes(string.Format("{0}:{1}", username, password));
                    _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                    var url = new Uri($"{CommonConstants.HTTP_HLM_API_BASE_URL}/api/devices");

                    // The device's ToString() output is posted as the body and labelled
                    // application/json.
                    var httpResponse = await _httpClient.PostAsync(url, new StringContent(device.ToString(), Encoding.UTF8, "application/json"));

                    Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In CreateDevice - called and response was: " + httpResponse.StatusCode, "CreateDevice", category: "httpresponse"));

                    // On 401 the whole method runs again, repeating the access check and
                    // rebuilding the header from _token. The outer result is true only if that
                    // nested call returns true, and each further 401 nests one more call.
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In CreateDevice - Unauthorized response from HLM perform a retry", "CreateDevice", category: "unauthorized"));
                        if (await CreateDevice(device))
                        {
                            Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In CreateDevice - called the second time after the repeat of IssueAccessToken and succeeded", "CreateDevice", category: "httpresponse"));
                            success = true;
                        }
                    }
                    else
                    {
                        success = true;
                    }
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In CreateDevice - HttpRequestException", "CreateDevice", category: "error", data: new Dictionary<string, string>()
                                                                                                                            {
                                                                                                                                {"HttpResponse", "HttpRequestExceptionStatusCode: " + httpRequestException.StatusCode },
                                                                                                                                {"HttpResponseMessage", "HttpRequestExceptionMessage: " + httpRequestException.Message}
                                                                                                                            }));
                log.ErrorFormat("Hlm-checking - HTTP Request exception m: {0}", httpRequestException);
            }
            catch (Exception e)
            {
                // Catches everything else, such as a NullReferenceException from an unusable token
                // or a TaskCanceledException from the client timeout, so this method returns false
                // rather than throwing.
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In CreateDevice - Exception", "CreateDevice", category: "error", data: new Dictionary<string, string>()
                                                                                                                        {
                                                                                                                            { "Exception", e.ToString() }
                                                                                                                        }
                                                        ));

                log.ErrorFormat("Hlm-checking - HTTP Request exception : {0}", e);
            }

            return success;
        }

        /// <summary>
        /// Creates an activation by POSTing form fields to /api/activations and deserialising the
        /// JSON reply into HLMActivations. Returns null when the access check fails or an
        /// HttpRequestException is caught. It has no general catch, unlike CreateDevice, so a
        /// timeout, an unusable token or a JSON error reaches the caller.
        /// </summary>
        public static async Task<HLMActivations> CreateActivation(Int64 deviceId, Int32 productId)
        {
            HLMActivations hlmAct = null;

            try
            {
                Boolean result = await IssueAccessToken(_name, _productKey);
                if (result)
                {
                    Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("About to call hlm api - CreateActivation", "CreateActivation", category: "httpresponse"));
                    string value = _token;
                    string username = GetEncodingData(value).User;
                    string password = GetEncodingData(value).Password;
                    var byteArray = Encoding.ASCII.GetBytes(string.Format("{0}:{1}", username, password));
                    _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                    var url = new Uri($"{CommonConstants.HTTP_HLM_API_BASE_URL}/api/activations");

                    Debug.WriteLine($"Call url: {url}");

                    // Data is in-case the product id changes (this is the value in slsProduct)
                    var parameters = new Dictionary<string, string> {             
                        { "deviceId", deviceId.ToString() },
                        { "data", productId.ToString() }
                    };
                    // Sends application/x-www-form-urlencoded content, for example
                    // deviceId=42&data=7, where CreateDevice sends a JSON body.
                    var encodedContent = new FormUrlEncodedContent(parameters);

                    HttpResponseMessage httpResponse = await _httpClient.PostAsync(url, encodedContent);

                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In CreateActivation - Unauthorized on first pass so issuing retry", "CreateActivation", category: "unauthorized"));
                        // A 401 leads to a full nested call with its own access check, and
                        // whatever that call returns is used, null included.
                        HLMActivations result1 = await CreateActivation(deviceId, productId);
                        if (result1 != null) { hlmAct = result1; }
                    }
                    else
                    {
                        // Any other non-2xx status throws HttpRequestException here, which the
                        // catch below turns into a null result.
                        httpResponse.EnsureSuccessStatusCode();
                        var content = await httpResponse.Content.ReadAsStringAsync();
                        // Maps the whole body onto HLMActivations; a body that cannot be converted
                        // throws a JsonException, which this method does not catch.
                        hlmAct = JsonConvert.DeserializeObject<HLMActivations>(content);
                    }
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In CreateActivation - HttpRequestException", "CreateActivation", category: "error", data: new Dictionary<string, string>()
                                                                                                                            {
                                                                                                                                {"HttpResponse", "HttpRequestExceptionStatusCode: " + httpRequestException.StatusCode },
                                                                                                                                {"HttpResponseMessage", "HttpRequestExceptionMessage: " + httpRequestException.Message}
                                                                                                                            }));
                log.ErrorFormat("Hlm-checking - HTTP Request exception m: {0}", httpRequestException);
            }

            return hlmAct;
        }

        /// <summary>
        /// Reads GET /api/activations and returns the array under the top-level "slsActivation"
        /// key. No access check runs before the first request. Every exception is caught, so
        /// failures, including a body without that key, return null.
        /// </summary>
        public static async Task<List<HLMActivation>> GetListOfActivations()
        {
            List<HLMActivation> activations = null;

            try
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("About to call hlm api - GetListOfActivations", "GetListOfActivations", category: "httpresponse"));

                // Same Basic header derivation as CreateDevice; an unusable _token throws
                // NullReferenceException here, which the general catch handles.
                string value = _token;
                string username = GetEncodingData(value).User;
                string password = GetEncodingData(value).Password;
                var byteArray = Encoding.ASCII.GetBytes(string.Format("{0}:{1}", username, password));
                _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                string detailUrl = $"{CommonConstants.HTTP_HLM_API_BASE_URL}/api/activations";

                var httpResponse = await _httpClient.GetAsync(detailUrl);
                string content;

                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfActivations - Unauthorized token so need to retry", "GetListOfActivations", category: "unathorized"));
                    // The boolean result is ignored and the retry runs regardless; a failing check
                    // throws out of this block into the catch handlers instead.
                    await IssueAccessToken(_name, _productKey);
                    // The retry switches to a Bearer header carrying _token as stored. That header
                    // stays on the shared client until a later method sets Basic again.
                    _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                    httpResponse = await _httpClient.GetAsync(detailUrl);
                    // Only one retry: a second non-2xx status throws HttpRequestException and the
                    // method returns null.
                    httpResponse.EnsureSuccessStatusCode();
                    content = await httpResponse.Content.ReadAsStringAsync();
                    // SelectToken returns null when "slsActivation" is absent, and ToObject on it
                    // then throws NullReferenceException, handled by the general catch. A body
                    // {"slsActivation":[{...},{...}]} yields a list of two.
                    activations = JObject.Parse(content).SelectToken("slsActivation").ToObject<List<HLMActivation>>();
                }
                else
                {
                    httpResponse.EnsureSuccessStatusCode();
                    content = await httpResponse.Content.ReadAsStringAsync();
                    activations = JObject.Parse(content).SelectToken("slsActivation").ToObject<List<HLMActivation>>();
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfActivations - HttpRequestException", "GetListOfActivations", category: "exception", data: new Dictionary<string, string>()
                                                                                                                                            {
                                                                                                                                                {"HttpResponse", "HttpRequestExceptionStatusCode: " + httpRequestException.StatusCode },
                                                                                                                                                {"HttpResponseMessage", "HttpRequestExceptionMessage: " + httpRequestException.Message}
                                                                                                                                            }));
                log.ErrorFormat("Hlm-checking - HTTP Request exception m: {0}", httpRequestException);
            }
            catch (JsonException jsonException)
            {
                // JObject.Parse signals malformed text with JsonReaderException, a JsonException
                // subtype, so bad bodies end here with a null result.
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfActivations - JsonException", "GetListOfActivations", category: "exception", data: new Dictionary<string, string>()
                                                                                                                                            {
                                                                                                                                                { "Exception", jsonException.ToString() }
                                                                                                                                            }));
                log.ErrorFormat("Hlm-checking - JSON exception : {0}", jsonException);
            }
            catch (Exception e)
            {
                // Covers the remaining failures, such as the missing-key NullReferenceException or
                // a client timeout.
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfActivations - Exception", "GetListOfActivations", category: "exception", data: new Dictionary<string, string>()
                                                                                                                                            {
                                                                                                                                                { "Exception", e.ToString() }
                                                                                                                                            }));
                log.ErrorFormat("Hlm-checking - HTTP Request exception : {0}", e);
            }

            return activations;
        }


        /// <summary>
        /// Reads GET /api/devices and returns the array under "slsDevice", with the same flow,
        /// single retry and null-on-error handling as GetListOfActivations.
        /// </summary>
        public static async Task<List<HLMDevice>> GetListOfDevices()
        {
            List<HLMDevice> devices = null;

            try
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("About to call hlm api - GetListOfDevices", "GetListOfDevices", category: "httpresponse"));

                string value = _token;
                string username = GetEncodingData(value).User;
                string password = GetEncodingData(value).Password;
                var byteArray = Encoding.ASCII.GetBytes(string.Format("{0}:{1}", username, password));
                _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                string detailUrl = $"{CommonConstants.HTTP_HLM_API_BASE_URL}/api/devices";

                HttpResponseMessage httpResponse = await _httpClient.GetAsync(detailUrl);

                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfDevices - Unauthorized on first pass so issuing retry", "GetListOfDevices", category: "unauthorized"));
                    // The retry keeps the Basic header already on the client, built from the same
                    // _token; nothing here changes the credentials between the two requests.
                    await IssueAccessToken(_name, _productKey);
                    httpResponse = await _httpClient.GetAsync(detailUrl);
                    httpResponse.EnsureSuccessStatusCode();
                    var content = await httpResponse.Content.ReadAsStringAsync();
                    // A reply without "slsDevice" makes ToObject run on null and throw, which the
                    // general catch below turns into a null result.
                    devices = JObject.Parse(content).SelectToken("slsDevice").ToObject<List<HLMDevice>>();

                }
                else
                {
                    httpResponse.EnsureSuccessStatusCode();
                    var content = await httpResponse.Content.ReadAsStringAsync();
                    devices = JObject.Parse(content).SelectToken("slsDevice").ToObject<List<HLMDevice>>();

                }
            }
            catch (HttpRequestException httpRequestException)
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfDevices - HttpRequestException", "GetListOfDevices", category: "exception", data: new Dictionary<string, string>()
                                                                                                                                        {
                                                                                                                                            {"HttpResponse", "HttpRequestExceptionStatusCode: " + httpRequestException.StatusCode },
                                                                                                                                            {"HttpResponseMessage", "HttpRequestExceptionMessage: " + httpRequestException.Message}
                                                                                                                                        }));
                log.ErrorFormat("Hlm-checking - HTTP Request exception m: {0}", httpRequestException);
            }
            catch (JsonException jsonException)
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfDevices - JsonException", "GetListOfDevices", category: "exception", data: new Dictionary<string, string>()
                                                                                                                                        {
                                                                                                                                            { "Exception", jsonException.ToString() }
                                                                                                                                        }));
                log.ErrorFormat("Hlm-checking - JSON exception : {0}", jsonException);
            }
            catch (Exception e)
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In GetListOfDevices - Exception", "GetListOfDevices", category: "exception", data: new Dictionary<string, string>()
                                                                                                                                        {
                                                                                                                                            { "Exception", e.ToString() }
                                                                                                                                        }));
                log.ErrorFormat("Hlm-checking - HTTP Request exception : {0}", e);
            }

            return devices;
        }

        /// <summary>
        /// Asks GET /api/canaccess for permission and returns true only when the reply's "result"
        /// property equals the string "True"; any other value, e.g. "False", gives false. Nothing
        /// is caught here: a non-2xx status makes GetStringAsync throw HttpRequestException and a
        /// reply slower than the timeout throws TaskCanceledException, both reaching the caller.
        /// </summary>
        static internal async Task<Boolean> IssueAccessToken(String name, String key)
        {
            Boolean retval = false;

            Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("About to hit: " + CommonConstants.HTTP_HLM_API_BASE_URL, "IssueAccessToken", category: "canAccess"));

            // Applied to the shared client on each check, so it limits every request that follows,
            // not only this one.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(_timeout);

            var HLMvar = new Uri($"{CommonConstants.HTTP_HLM_API_BASE_URL}/api/canaccess");

            var result = await _httpClient.GetStringAsync(HLMvar);
            // Deserialised as dynamic so the "result" property can be read without a typed model.
            dynamic dataResponse = JsonConvert.DeserializeObject(result);

            if (dataResponse.result == "True")
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In IssueAccessToken - RESULT: " + dataResponse.result, "IssueAccessToken", category: "canAccess"));
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In IssueAccessToken - RETURNED: True", "IssueAccessToken", category: "canAccess"));
                return true;
            }
            else
            {
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In IssueAccessToken - RESULT: " + dataResponse.result, "IssueAccessToken", category: "canAccess"));
                // retval is never changed from false, so this branch always returns false.
                Sentry.SentrySdk.AddBreadcrumb(new Breadcrumb("In IssueAccessToken - RETURNED: " + retval.ToString(), "IssueAccessToken", category: "canAccess"));
                return retval;
            }
        }

        /// <summary>
        /// Stores the first argument in _productKey and the second in _name, the opposite order to
        /// the three setters below, which store their first argument in _name. Callers must order
        /// their arguments to match.
        /// </summary>
        static internal void SetProductKey(String name, String password)
        {
            _productKey = name;
            _name = password;
        }

        /// <summary>
        /// First argument to _name, second to _productKey, the same assignment as the next two
        /// setters.
        /// </summary>
        static internal void GetActivationProductKey(String name, String password)
        {
            _name = name;
            _productKey = password;
        }

        /// <summary>
        /// Same assignment as GetActivationProductKey: first argument to _name, second to
        /// _productKey.
        /// </summary>
        static internal void GetCachedTokenProductKey(String name, String password)
        {
            _name = name;
            _productKey = password;
        }

        /// <summary>
        /// Same assignment as GetActivationProductKey: first argument to _name, second to
        /// _productKey.
        /// </summary>
        static internal void GetExistingTokenProductKey(String name, String password)
        {
            _name = name;
            _productKey = password;
        }

        // Auto calls
        static internal void SetAuto(String name, String password)
        {
            // Sets _name, shared with the other setters, and _password; _productKey keeps its
            // previous value.
            _name = name;
            _password = password;
        }

        /// <summary>
        /// Decodes a Base64 "user:password" string: "dTpw" decodes to "u:p" and yields User "u" and
        /// Password "p", with the input kept in Encoded. Returns null for null or empty input, for
        /// text that is not valid Base64, and for anything that does not split into exactly two
        /// parts.
        /// </summary>
        private static EncodingData GetEncodingData(string encoded)
        {
            // Null here makes each caller's .User access throw, which routes it into its catch
            // handling.
            if (string.IsNullOrEmpty(encoded))
                return null;

            try
            {
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));

                // Splits on every ':', so a password containing a colon, as in "u:p:q", gives
                // three parts and is rejected.
                string[] list = decoded.Split(':');

                if (list.Length == 2)
                        return new EncodingData()
                        {
                            User = list[0],
                            Password = list[1],
                            Encoded = encoded,
                        };
            }
            catch (Exception ex)
            {
                // Invalid Base64 makes Convert.FromBase64String throw FormatException; it is
                // swallowed here and the caller receives null.
                return null;
            }

            // Reached when the decoded text has no colon or more than one.
            return null;
        }


    }
}
