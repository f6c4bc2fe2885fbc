/*
 * Calls a licensing web service to release a license activation, release the access token, and
 * record an installer deployment. All three use state held elsewhere in the partial class: the
 * HTTP client, the base URL, the token, the license id, the product key and the name. Each failure
 * is logged as a warning and returned as false instead of being thrown. ReleaseAccessToken clears
 * the license, key, name and token whatever its outcome, so it belongs after the other two calls,
 * which need them.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    internal static partial class HLMAPIHelper
    {
        #region Methods

        #region ReleaseProductActivation

        internal static async Task<bool> ReleaseProductActivation()
        {
            const string errorMessage = "There was a problem releasing activation";
            try
            {
                // Both the license id and a token are required; if either is missing, no request
                // is sent and false is returned.
                if (string.IsNullOrEmpty(_hLMLicense))
                    return false;

                if (string.IsNullOrEmpty(_accessToken))
                    return false;

                var released = false;
                var tokenUrl = $"{_tokenUrl}API_DeactivateLicense/{_hLMLicense}";
                
                // Clearing before adding keeps a single TokenKey value, because Add would
                // otherwise append to any header left by an earlier call.
                _httpClient!.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("TokenKey", _accessToken);

                var responseMessage = await _httpClient.DeleteAsync(tokenUrl);
                // On a 401 a new token is requested with the stored name and product key and the
                // DELETE is sent once more. A second 401 makes EnsureSuccessStatusCode throw, and
                // the catch then returns false.
                if (responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    responseMessage = await _httpClient.DeleteAsync(tokenUrl);
                }

                // A 404 gives false without a warning, since no exception is raised.
                if (responseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return released;

                // Any other status outside 2xx throws here and is logged by a catch below.
                responseMessage.EnsureSuccessStatusCode();
                released = true;
                return released;
            }
            catch (HttpRequestException e)
            {
                log.Warn($"{errorMessage} - {e.Message}", e);
                return false;
            }
            catch (Exception e)
            {
                log.Warn($"{errorMessage} - {e.Message}", e);
                return false;
            }
        }

        #endregion

        #region ReleaseAccessToken

        internal static async Task<bool> ReleaseAccessToken()
        {
            const string errorMessage = "There was a problem releasing access token";
            try
            {
                var released = false;
                // The DELETE goes to the base URL itself, carrying only the headers already on the
                // client.
                var tokenUrl = $"{_tokenUrl}";

                var responseMessage = await _httpClient!.DeleteAsync(tokenUrl);
                responseMessage.EnsureSuccessStatusCode();
                released = true;
                return released;
            }
            catch (HttpRequestException e)
            {
                log.Warn($"{errorMessage} - {e.Message}", e);
                return false;
            }
            catch (Exception e)
            {
                log.Warn($"{errorMessage} - {e.Message}", e);
                return false;
            }
            finally
            {
                // The finally block runs on success and failure alike, so afterwards
                // ReleaseProductActivation returns false until these fields are set again.
                _accessToken = null;
                _productKey = null;
                _name = null;
                _hLMLicense = null;
            }
        }

        #endregion

        #region AddEnumInstallerDeployments

        internal static async Task<bool> AddEnumInstallerDeployments(LicenseInformation licenseInformation, string Email, string FirstName, string LastName)
        {
            const string errorMessage = "There was a problem recording installation";
            try
            {
                // The email and names form one path segment joined by '|'; for x@y, Ann and Lee it
                // reads x@y|Ann|Lee, placed after the license token.
                var urlForListing = $"{_tokenUrl}API_{_productKey}_AddEnumInstallerDeployments/{licenseInformation.Token}/{Email}|{FirstName}|{LastName}";

                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, urlForListing);
                if (!string.IsNullOrEmpty(_accessToken))
                {
                    httpRequestMessage.Headers.Add("TokenKey", _accessToken);
                    var listResponse = await _httpClient!.SendAsync(httpRequestMessage);
                    // Only a 401 gives false, and the response body is never read; with any other
                    // status the method reaches the true below.
                    if (listResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        return (false);
                }
                else
                    return (false);

                return (true);
            }
            catch (HttpRequestException e)
            {
                log.Warn($"{errorMessage} - {e.Message}", e);
                return (false);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                log.Warn($"{errorMessage} - {e.Message}", e);
                return (false);
            }
            catch (Exception e)
            {
                log.Warn($"{errorMessage} - {e.Message}", e);
                return (false);
            }
        }

        #endregion

        #endregion
    }
}
