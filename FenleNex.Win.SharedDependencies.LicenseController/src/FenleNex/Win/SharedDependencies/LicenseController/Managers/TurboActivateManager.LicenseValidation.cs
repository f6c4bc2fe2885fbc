using FenleNex.Utilities;
using FenleNex.Win.SharedDependencies.LicenseController.HelperModels;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces.Acts;
using FenleNex.Win.SharedDependencies.LicenseController.License.Features;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Localization;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static FenleNex.Win.SharedDependencies.LicenseController.License.Types.LicenseStatus;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

/// <summary>
/// The class is a local proxy communication module with TurbaActivate service for the FenleNex Windows Apps.
/// </summary>
internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    /// <summary>
    /// Check whether license is granted off-line or on-line.
    /// </summary>
    /// <param name="productKey">
    /// The key obtained from the FenleNex Licensing Server.
    /// </param>
    /// <param name="invokeLicenseChangedEvent"></param>
    /// <returns>
    /// Returns a Task object that returns a boolean to be 'true' if the license is valid, or 'false' if it could not be validated.
    /// </returns>
    ///
    public async Task<bool> CheckAndSetValidLicenseOfflineAndOnlineAsync(string productKey, bool invokeLicenseChangedEvent = false)
    {
        var licenseActivated = false;

        // The snapshot is taken before the lock is acquired. If the check throws, the catch block
        // restores it so a failed check leaves the license state as it was.
        var previousLicenseState = this.LicenseInformation.GetSnapshot();

        await this._checkLicenseLock.WaitAsync();

        //Remove any license errors.
        this.LicenseInformation.Error = LicenseError.NONE;

        //Run check method in the task to make this thread to sleep for a while if necessary
        var isValid = await Task.Run(async () =>
        {
            try
            {
                // Closed-beta entries and features are cleared first. Any path that ends early or
                // fails therefore grants none of them.
                this.LicenseInformation.ClosedBeta = new string[0];
                this.LicenseInformation.Features = new string[0];

                // The key must match the registered key, ignoring case. If no key is registered,
                // the check returns false without changing the status.
                if (string.IsNullOrEmpty(this.LicenseInformation.KeyRegistered) || !this.LicenseInformation.KeyRegistered.Equals(productKey, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // When no product data has been loaded, only step 3 runs. The result is valid only
                // if step 3 leaves Error at NONE.
                if (this.LicenseInformation.Product == null)
                {
                    CheckAndSetValidLicenseOfflineAndOnlineAsyncStep3();
                    // licenseActivated is captured outside the task so the change event can be
                    // raised after the lock is released.
                    licenseActivated = this.LicenseInformation.Error == LicenseError.NONE;
                    return licenseActivated;
                }

                if (GetUpdatedProductDataRequired(productKey))
                {
                    var validationArgs = ValidationArgs.GetLicenseValidationArgs(productKey, this.LicenseInformation.DeviceId, this.LicenseInformation.Domain, this.LicenseInformation.Product.Version!);


                    //Check to see if we can access web service
                    CheckAndSetValidLicenseOfflineAndOnlineAsyncStep4();

                    // Step 4 sets Status. Online validation is skipped when the service cannot be
                    // reached, and the outcome is then decided by step 5.
                    if (LicenseInformation.Status == SERVICE_INACCESSIBLE)
                    {
                        LicenseInformation.Error = LicenseError.WEB_SERVICE_INACCESSIBLE;
                    }
                    else
                    {
                        var dataDictionary = await GetValidationArgAsDictionaryAsync(validationArgs).ConfigureAwait(false);
                        var result = await PerformEncryptedOnlineValidationAsync(productKey, dataDictionary);
                        if (result)
                        {
                            LicenseInformation.Status = LICENSED;

                            // An HTTP_HEADER_STOP install is reset to NONE after a successful
                            // validation, so the upgrade handling runs only once.
                            if (this.LicenseInformation.InstallMethod == LicenseInstallMethod.HTTP_HEADER_STOP)
                            {
                                LicenseService.Instance.LicenseInformation.UpgradedStatus = true;
                                this.LicenseInformation.InstallMethod = LicenseInstallMethod.NONE;
                                //Also set IGCC to avoid next time's occurrence
                                SetInstallGUIDComplianceToTrueIfLicenseFileIsFilledUp();
                            }
                            //Set to online mode
                            this.LicenseInformation.Offline = LicenseOfflineActivationType.ONLINE_ACTIVATION;
                        }
                        else
                        {
                            LicenseInformation.Status = NOT_LICENSED;
                        }
                    }
                }
                else
                {
                    HandleMiscellaneousErrorCases();
                }

                // Both branches end here, so step 5 decides the final result even after an online
                // success or failure.
                licenseActivated = CheckAndSetValidLicenseOfflineAndOnlineAsyncStep5();
                return licenseActivated;
            }
            catch (Exception ex)
            {
                this.LicenseInformation.RestoreFrom(previousLicenseState);
                LogHandler.GetLogger().Error(TurboActivateMessages.LICENSE_CHECK_FAILURE, ex);
                return false;
            }
        });

        // This is reached even when validation fails, because the task's catch turns every
        // exception into false.
        this._checkLicenseLock.Release();

        // The event is raised only when the caller asks for it and the license is activated.
        if (licenseActivated && invokeLicenseChangedEvent)
        {
            OnLicenseChangedEvent();
        }

        return isValid;
    }

    /// <summary>
    /// Check whether license is granted from an activation response file.
    /// </summary>
    /// <param name="activationResponseFileName">
    /// Response signature file that contains server information about the product.
    /// </param>
    /// <param name="invokeLicenseChangedEvent"></param>
    /// <returns>
    /// Returns a Task object that returns a boolean to be 'true' if the license is valid, or 'false' if it could not be validated.
    /// </returns>
    public async Task<bool> CheckAndSetValidLicenseOnlineAsync(string activationResponseFileName,
        bool invokeLicenseChangedEvent = false)
    {
        //Remove any license errors.
        LicenseInformation.Error = LicenseError.NONE;
        var licenseActivated = false;

        var isValid = await Task.Run(() =>
        {
            LicenseInformation.BuildFromValues(this.LoadActivationResponseFile(activationResponseFileName));
            licenseActivated = LicenseInformation.licenseActivated == true;
            return Task.FromResult(licenseActivated);
        });

        if (licenseActivated && invokeLicenseChangedEvent)
        {
            OnLicenseChangedEvent();
        }

        return isValid;
    }

    /// <summary>
    /// Activates a license and returns a boolean if successful, or false is not.
    /// </summary>
    /// <param name="productKey"></param>
    /// <returns></returns>
    public async Task<bool> ActivateLicenseAsync(string productKey)
    {
        try
        {
            var validationArgs = ValidationArgs.GetActivationArgs(productKey,
                LicenseInformation.DeviceId, LicenseInformation.Domain, LicenseInformation.Product.Version!);

            var dataDictionary = GetValidationArgAsDictionaryAsync(validationArgs).Result;
            var response = await this._httpClient.PostAsync(ConfigurationHelper.GetConfig("validationLink"), new FormUrlEncodedContent(dataDictionary));
            if (response.IsSuccessStatusCode)
            {
                // The body is Base64 text of encrypted bytes. The product key is needed to decrypt
                // it.
                var hashedData = Convert.FromBase64String(response.Content.ReadAsStringAsync().Result);

                //Transpose to original state
                hashedData = this.Decrypt(hashedData, productKey);

                // The decrypted text holds ';'-separated fields.
                string[] serverData = this.ToStringNotUnicode(hashedData).Split(';');
                SetDataToLicenseInformation(serverData);

                // The file is written only after the fields are applied. FileMode.Create replaces
                // any existing license file with the decrypted bytes.
                using (var fileStream = new FileStream(this.LoadedLicensePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fileStream.Write(hashedData, 0, hashedData.Length);
                }

                SetLicenseInformationByCommonConditions();
                return LicenseInformation.licenseActivated == true;
            }

            // A 406 means the key is already activated. A 500 is treated as an unknown key.
            if (response.StatusCode == HttpStatusCode.NotAcceptable)
            {
                this.LicenseInformation.Error = LicenseError.ALREADY_ACTIVATED;
            }
            else if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                this.LicenseInformation.Error = LicenseError.PRODUCT_KEY_NOT_FOUND;
                this.LicenseInformation.Status = LicenseStatus.NOT_FOUND;
            }

            // For other failure codes, this throws. The catch below only logs, so any Error set
            // above is kept.
            response.EnsureSuccessStatusCode(); // will throw HttpRequestException
        }
        catch (HttpRequestException ex)
        {
            this._logger.Error($"{TurboActivateMessages.ACTIVATE_LICENSE_ASYNC_ERROR}: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Any other failure, such as bad Base64 or a decryption error, is recorded as a
            // general error.
            this.LicenseInformation.Error = LicenseError.GENERAL;
            this._logger.Error($"{TurboActivateMessages.ACTIVATE_LICENSE_ASYNC_ERROR}: {ex.Message}");
        }

        return false;
    }
}
