/*
 * Asks the licensing API to deactivate one activation through the shared _httpClient and returns
 * true on success. A 401 triggers IssueAccessToken with the stored _name and _productKey, then one
 * resend.
 */
using Newtonsoft.Json;
using FenleNex.Win.SharedDependencies.Utilities;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    internal static partial class HLMAPIHelper
    {
        public static async Task<bool> Activate(string activationId, bool soft_delete)
        {
            try
            {                
                // Build request
                var httpProductInfoResponse = await _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, "activations/" + activationId + "/deactivate")
                {
                    Content = new StringContent("{\"soft_delete\":" + soft_delete.ToString().ToLower() + "}", Encoding.UTF8, "application/json"),

                });

                // Only one retry follows, so a second 401 fails at the status check.
                if (httpProductInfoResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    // A fresh request message is built because one message cannot be sent twice;
                    // soft_delete true gives the body {"soft_delete":true}.
                    httpProductInfoResponse = await _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, "activations/" + activationId + "/deactivate")
                    {
                        Content = new StringContent("{\"soft_delete\":" + soft_delete.ToString().ToLower() + "}", Encoding.UTF8, "application/json"),
                    });
                }

                httpProductInfoResponse.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception ex)
            {
                // Network, token and non-success status errors all end here as false.
                return false;
            }
        }
    }
}
