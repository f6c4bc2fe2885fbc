using log4net;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    /// <summary>
    /// Contains common helper logic for HLMAPI (License Server)
    /// that is NOT EXCLUSIVE to "IHLMAPI".
    /// </summary>
    internal static partial class HLMAPIHelper
    {
        /// <summary>
        /// Creates a license entry in the Hardware License Manager (HLM) web service.
        /// </summary>
        /// <returns>True if the license entry was created successfully; otherwise, false.</returns>
        internal static async Task<bool> CreateLicenseEntryAsync(string name, string device_id, string product_name, string client_name)
        {
            try
            {
                string requestUri = $"{_URL}/admin/create?device_id={@device_id}&product_name={product_name}&client_name={client_name}";

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                request.Headers.Remove("Authorization");
                request.Headers.Add("Authorization", $"Bearer {_token}");
                var response = await _httpClient.SendAsync(request);
                // Only one renewal and retry happens. A second 401 falls through to
                // EnsureSuccessStatusCode, which throws and is handled below.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.SendAsync(request);
                }
                // Any non-success status throws here, so reaching the next line means the server
                // accepted the entry. No exception ever leaves this method; every failure becomes
                // false.
                response.EnsureSuccessStatusCode();
                return true;
            }

            /* Errors coming back from HLM apply globally to the ENTIRE application (not per session). */
            catch (HttpRequestException ex2)
            {
                /* Unauthorized (401 - Invalid API Key or Insufficient Permissions) */
                if (ex2.Message.Contains("401 (Unauthorized)"))
                {
                    // A 401 that survives the retry marks the whole application as
                    // unauthenticated, not just this call.
                    _isAuthenticated = false;
                    bool result = await IssueAccessToken("HLM.Admin", Registrar._exclusive!.GetRegisteredProductKey());
                    return false;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // ******************************************************
        // Delete Entry (DELETE, re-issue token on 401, DELETE again)
        // ******************************************************

        internal static async Task<bool> DeleteLicenseEntryAsync(string requestUri)
        {
            // This stays false unless the success line is reached, so every catch path reports
            // failure.
            bool result = false;

            try
            {
                var response = await _httpClient.DeleteAsync(requestUri);
                // This call sets no per-request Authorization header. It relies on whatever
                // headers the shared client already carries, and the single retry follows the same
                // rule as creation.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    bool auth = await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.DeleteAsync(requestUri);
                }
                response.EnsureSuccessStatusCode();
                result = true;
            }

            /* Errors coming back from HLM apply globally to the ENTIRE application (not per session). */
            catch (HttpRequestException ex2)
            {
                /* Unauthorized (401 - Invalid API Key or Insufficient Permissions) */
                if (ex2.Message.Contains("401 (Unauthorized)"))
                {
                    // This has the same application-wide effect as in creation, but no token is
                    // requested here.
                    _isAuthenticated = false;
                    return result;
                }

                return result;
            }
            catch
            {
                return result;
            }
            return result;
        }
    }
}
