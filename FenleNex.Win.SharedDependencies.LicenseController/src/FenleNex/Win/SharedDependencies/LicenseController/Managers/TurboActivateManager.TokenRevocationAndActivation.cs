namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    using System;
    using System.Threading.Tasks;
    using Interfaces;
    using License;
    using License.Types;
    using Utilities.Collection;

    /// <summary>
    /// Class TurboActivateManager provides activation and licensing logic based on TurboActivate.
    /// </summary>
    internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
    {

        /// <summary>
        /// Drops the cached HLM license and revokes an issued HLM access token.
        /// </summary>
        /// <returns>Task{System.Boolean}: the revocation result, or <c>true</c> if no token was issued.</returns>
        public async Task<bool> RevokeHLMAccessToken()
        {
            // The cached license is cleared first, so it is dropped even when revocation later
            // fails or no token exists.
            _hLMLicense = null;

            if (HLMAPIHelper.AccessTokenIssued)
            {
                return await HLMAPIHelper.RevokeAccessToken();
            }

            // With no issued token there is nothing to revoke, so this counts as success.
            return true;
        }

        /// <summary>
        /// Issues an HLM access token and updates the license model for the given device.
        /// </summary>
        /// <param name="model">The license model.</param>
        /// <param name="device">The device.</param>
        /// <returns>Task{System.Boolean}.</returns>
        public async Task<bool> TryActivateAsync(string model, string device)
        {
            bool result = false;
            // The model is updated only after a token is issued; if issuing fails, false is
            // returned without any update attempt.
            if (await IssueHLMAccessToken())
            {
                result = await HLMAPIHelper.UpdateLicenseModel(model, device);
            }
            return result;
        }

        public async Task ActivateNextAsync()
        {
            try
            {
                await ActivateWithLockAsync();

                //If user registered with a floating key, TA returns Trial mode, though we want Floating
                LicenseActivationMode = LicenseInformation.FloatingLicense ? LicenseActivationMode.LOCAL_FLOATING : LicenseActivationMode;

                // Only a LICENSED or LICENSEEXPIRED state can lead to a lease request, and only in
                // REMOTE_FLOATING mode; LOCAL_FLOATING mode set just above never requests one here.
                if (CollectionHelper.In(LicenseInformation.LicenseState, LicenseState.LICENSED, LicenseState.LICENSEEXPIRED))
                    if (LicenseActivationMode == LicenseActivationMode.REMOTE_FLOATING)
                        await GetFloatingLease();
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as ExecutionEngineException with the managed thread
                // id, the original message and exception type in the text, and the original kept
                // as inner exception.
                throw new ExecutionEngineException(string.Format("TurboActivate JNI TLS_{1} failed with {2} - {0}", ex.Message, System.Threading.Thread.CurrentThread.ManagedThreadId, ex.GetType()),
                     ex);
            }

        }

    }

}
