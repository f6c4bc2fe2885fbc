using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using FenleNex;
using FenleNex.Utilities;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    internal static partial class HLMAPIHelper
    {
        static bool UseProduction => true;

#if OSType_OSX
            private static string _name = $"{Assembly.GetExecutingAssembly().GetName().Name} on OSX";
            private static string _version = $"{Version.Major}.{Version.Minor}.{Version.Build}.{Version.Revision}";
#elif OSType_Mobile
            static string name = $"{Assembly.GetExecutingAssembly().GetName().Name} on {(DevicePlatform.iOS.Equals(DeviceInfo.Current.Platform) ? "iOS" : DevicePlatform.Android.Equals(DeviceInfo.Current.Platform) ? "Android" : "")}";
            static string version = $"{Version.Major}.{Version.Minor}.{Version.Build}.{Version.Revision}";
#else
        private static string _name = Environment.MachineName;
        private static string _version = $"{Version.Major}.{Version.Minor}.{Version.Build}.{Version.Revision}";
#endif

        private static string _productKey = Assembly.GetEntryAssembly().GetName().Name.Replace(" Launcher", "");

        internal static TimeSpan _sessionExpiration;

        internal static async Task<bool> IssueAccessToken(string name, string productKey, bool updateDevice = true)
        {
            var AccessToken = (await Sys.SecureGet("AccessToken", true)).eTS();
            var expiration = (await Sys.SecureGet("expiration", true)).eTS();
            if (!string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(expiration))
            {
                var data = new
                {
                    accessToken = AccessToken,
                    tokenInfo = new { productKey = productKey },
                    location = ""
                };

                var json = JsonConvert.SerializeObject(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("licensing/verifyToken", content);
                if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.UnprocessableEntity) return false;
            }

            return true;
        }

        internal static async Task<LicenseController.License.Account> SignIn(string email, string password)
        {
            return await HLMAPIHelper.PostAccount<LicenseController.License.Account>("accounts/login", new Account { accountInfo = new AccountInfo { credentials = new Credentials() { login = email, password = password } } }, true);
        }

        internal static async Task<List<HLMDevice>> GetDevices()
        {
            List<HLMDevice> devices = null;
            try
            {
                string url = "products/" + _productKey;
                var response = await _httpClient.GetAsync(url);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.GetAsync(url);
                }

                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();
                devices = JsonConvert.DeserializeObject<List<HLMDevice>>(json);
            }
            catch (HttpRequestException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (JsonException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            return devices;
        }

        private static HttpClient _httpClient;

        static HLMAPIHelper()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            _httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(ToleranceLimitRoutine.totalElapsedSeconds)
            };

            _httpClient.BaseAddress = new Uri(UseProduction ? "https://api.hlm.tech/1.3/" : "https://staging.api.hlm.tech/1.2/");

            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }
}
