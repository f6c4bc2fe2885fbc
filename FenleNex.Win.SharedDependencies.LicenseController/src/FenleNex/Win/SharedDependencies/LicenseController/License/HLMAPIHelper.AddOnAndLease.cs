/*
 * Sends two requests to the licensing API through the shared _httpClient. The first is a POST of
 * the hardware id to the lifecycle endpoint. The second is a PATCH that releases a device lease in
 * the configured pool. Each method returns true only when its final response has a success status.
 * Any exception inside the try is logged through LMLogger and turned into false rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    internal static partial class HLMAPIHelper
    {
        /// <summary>
        /// Posts {"hwid": ...} as compact JSON. Unlike ReleaseLease, the StringContent is created
        /// without a media type, so it takes the library default of text/plain.
        /// </summary>
        private static async Task<bool> GetCreateAddOn(string hwid)
        {
            // Declared outside the try so the finally block can dispose it even when SendAsync
            // throws. The null-conditional covers a failure that happens before the message is
            // created.
            HttpRequestMessage httpRequestMessage = null;
            string url = $"{LMAPIConfig.APIUrl}{LMAPIConfig.LIFECYCLE_URI}";
            bool bSuccess = false;
            try
            {
                var request = new Dictionary<string, string>
                {
                    { "hwid", hwid }
                };

                JsonSerializerSettings jss = new JsonSerializerSettings();
                jss.Formatting = Formatting.None;
                jss.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

                HttpContent httpContent = new StringContent(JsonConvert.SerializeObject(request, jss));

                httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
                httpRequestMessage.Content = httpContent;

                var response = await _httpClient.SendAsync(httpRequestMessage);
                // A non-2xx status throws HttpRequestException, which the first catch logs, so
                // bSuccess ends as false.
                response.EnsureSuccessStatusCode();
                bSuccess = true;
            }
            catch (HttpRequestException hre)
            {
                LMLogger.LogError($"HttpRequestException: {hre.Message}");
                bSuccess = false;
            }
            catch (JsonException je)
            {
                LMLogger.LogError($"JsonException: {je.Message}");
                bSuccess = false;
            }
            catch (Exception ex)
            {
                LMLogger.LogError($"Exception: {ex.Message}");
                bSuccess = false;
            }
            finally
            {
                httpRequestMessage?.Dispose();
            }

            return bSuccess;
        }

        /// <summary>
        /// Sends device_id, model and the configured pool id as a UTF-8 JSON PATCH to the leasing
        /// endpoint.
        /// </summary>
        private static async Task<bool> ReleaseLease(string device_id, string model)
        {
            bool bSuccess = false;
            try
            {
                var request = new
                {
                    device_id = device_id,
                    model = model,
                    pool_uuid = LMAPIConfig.POOL_ID
                };

                string url = $"{LMAPIConfig.APIUrl}{LMAPIConfig.LEASING_URI}";
                var httpContent = new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json");

                var response = await _httpClient.PatchAsync(url, httpContent);

                // On 401 the same content object is sent exactly once more. A second 401 falls
                // through to EnsureSuccessStatusCode and yields false.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    response = await _httpClient.PatchAsync(url, httpContent);
                }

                // A 422 is only logged here. EnsureSuccessStatusCode below still throws for it, so
                // the result is false and the catch logs a second error.
                if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    LMLogger.LogError($"UnprocessableEntity: Response status code does not indicate success. {response.StatusCode}");
                }

                response.EnsureSuccessStatusCode();
                bSuccess = true;
            }
            catch (HttpRequestException hre)
            {
                LMLogger.LogError($"HttpRequestException: {hre.Message}");
                bSuccess = false;
            }
            catch (JsonException je)
            {
                LMLogger.LogError($"JsonException: {je.Message}");
                bSuccess = false;
            }
            catch (Exception ex)
            {
                LMLogger.LogError("The request could not be send and an exception occured. Message: {0}", ex.Message);
                bSuccess = false;
            }

            return bSuccess;
        }
    }
}
