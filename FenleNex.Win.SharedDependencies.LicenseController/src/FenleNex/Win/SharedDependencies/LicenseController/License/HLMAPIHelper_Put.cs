/*
 * Asks the license server to remove a device by sending a DELETE to the shared _tokenUrl with the
 * device id appended as a path segment. It returns true only for a success status, and it returns
 * false when the device is not found or the request fails.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

internal static partial class HLMAPIHelper
{
    public async static Task<bool> AssignDefaultQuery(string device_id)
    {
        string url = _tokenUrl;
        // For example, with a _tokenUrl of X and a device_id of d7, the request goes to X/d7.
        url = $"{url}/{device_id}";

        try
        {
            HttpResponseMessage response = await _httpClient.DeleteAsync(url);

            // A 404 returns false without logging, which separates a device that does not exist
            // from real errors.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }

            // Any other failing status throws here, and the first catch logs it and returns false.
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException e)
        {
            HLMAPILogHelper.LogException($"WARN: URL is invalid.\n\n{url}\n", e);
            return false;
        }
        catch (Exception e)
        {
            HLMAPILogHelper.LogException($"WARN: Request exception.\n\n{url}\n", e);
            return false;
        }

        return true;
    }
}
