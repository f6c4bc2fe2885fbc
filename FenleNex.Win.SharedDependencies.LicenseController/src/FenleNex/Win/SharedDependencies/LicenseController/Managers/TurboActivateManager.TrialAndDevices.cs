/*
 * Requests a trial license from the licensing API and lists the devices activated under the
 * license. StartTrialAsync builds a form-encoded body from Settings and the shared
 * LicenseInformation. It posts that body through HttpClientFactory and turns the HTTP status or
 * exception into LicenseInformation.Error and ErrorDescription instead of throwing.
 * GetActivatedDevicesAsync first obtains an access token through IssueHLMAccessToken and only then
 * asks HLMAPIHelper for the device list.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using FenleNex.Utilities;
using FenleNex.Utilities.Files;
using FenleNex.Win.SharedDependencies.LicenseController.II8N;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using FenleNex.Win.SharedDependencies.LicenseController.Managers.Utils;
using FenleNex.Win.SharedDependencies.LicenseController.Utils;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.EncodingLib;
using FenleNex.Win.SharedDependencies.Utilities.Extensions;
using FenleNex.Win.SharedDependencies.Utilities.Security.Cryptography;
using File = FenleNex.Utilities.Files.File;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, IHLM
    {
        #region Trial Operation
        /// <summary>
        /// Starts the trial.
        /// </summary>
        /// <returns>
        /// Returns true if the trial has successfully started.
        ///
        /// Returns false if the trial has already been requested or if the feature/user is
        /// not eligible for trial.
        /// </returns>
        /// <param name="email">User's email.</param>
        private async Task<bool> StartTrialAsync(string email = null)
        {
            // Resets the shared error first, so a caller reading LicenseInformation after this
            // call sees only the outcome of this attempt.
            LicenseInformation.Error = LicenseError.NONE;

            bool result = false;
            try
            {
                // DataObjectId goes into the URL path and is sent again as the Id field of the
                // body.
                string uri = string.Format("{0}/{1}/Activation/IssueTrial", Constants.GetApiServer(), Settings.DataObjectId);

                // Each value is URL-encoded so that characters such as & or = in a device or user
                // name cannot split the form. UserEmail is appended only when email is non-empty,
                // so both null and "" leave it out.
                string data = $"Id={HttpUtility.UrlEncode(Settings.DataObjectId)}" +
                              $"&PublicKey={HttpUtility.UrlEncode(Settings.LicenseObjectPublicKey)}" +
                              $"&DeviceHash={HttpUtility.UrlEncode(LicenseInformation.DeviceHash)}" +
                              $"&Url={HttpUtility.UrlEncode(LicenseInformation.Url)}" +
                              $"&AppVersion={HttpUtility.UrlEncode(LicenseInformation.AppVersion)}" +
                              $"&AppTitle={HttpUtility.UrlEncode(LicenseInformation.AppTitle)}" +
                              $"&UserName={HttpUtility.UrlEncode(LicenseInformation.UserName)}" +
                              $"&DeviceName={HttpUtility.UrlEncode(LicenseInformation.DeviceName)}" +
                              $"&MachineAttributes={HttpUtility.UrlEncode(LicenseInformation.DeviceOsDetails)}" +
                              $"&Attributes={HttpUtility.UrlEncode(LicenseInformation.Attributes)}" +
                              (string.IsNullOrEmpty(email) ? string.Empty : $"&UserEmail={HttpUtility.UrlEncode(email)}");

                StringContent content = new(data, Encoding.UTF8, "application/x-www-form-urlencoded");

                HttpResponseMessage trialResponse = await HttpClientFactory.PostAsync(uri, content);

                // Only 404 and 500 count as server errors. Any status not matched here, such as
                // 400 or 409, returns false with Error still NONE.
                if ((trialResponse.StatusCode == HttpStatusCode.NotFound) || (trialResponse.StatusCode == HttpStatusCode.InternalServerError))
                {
                    LicenseInformation.Error = LicenseError.SERVER;
                }
                else if (trialResponse.StatusCode == HttpStatusCode.OK)
                {
                    // Only 200 OK counts as a started trial.
                    result = true;
                }
                else if (trialResponse.StatusCode == HttpStatusCode.UnprocessableEntity)
                {
                    // A 422 from the server is read as the user or feature not being eligible for
                    // a trial.
                    LicenseInformation.Error = LicenseError.TRIAL_NOT_ELIGIBLE;
                    LicenseInformation.ErrorDescription = Localized.LicenseErrorTrialNotEligible;
                }
            }
            catch (HttpRequestException)
            {
                // Network-level failures from the HTTP call, such as a refused connection, land
                // here.
                LicenseInformation.Error = LicenseError.COMMUNICATION;
                LicenseInformation.ErrorDescription = Localized.ErrorTrialCommunication;
            }
            catch (Exception e)
            {
                // Any other exception is logged, and result stays false.
                LicenseInformation.Error = LicenseError.GENERAL;
                LicenseInformation.ErrorDescription = Localized.ErrorTrialComponents;

                Logs.Write(e);
            }

            return result;
        }
        #endregion

        #region HLM
        public async Task<List<HLMDevice>> GetActivatedDevicesAsync()
        {
            // The device list is fetched only after a token is issued. If issuing fails, the
            // method returns null rather than an empty list, so callers must check for null.
            if (await IssueHLMAccessToken())
            {
                return await HLMAPIHelper.GetActivatedDevices();
            }

            return null;
        }
        #endregion
    }
}
