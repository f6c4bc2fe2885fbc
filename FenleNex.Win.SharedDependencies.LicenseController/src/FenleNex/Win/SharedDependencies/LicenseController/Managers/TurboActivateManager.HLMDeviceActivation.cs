/*
 * Sets this device's soft activation state from the HLM license: when online with a
 * single-activation license it registers the device and marks it activated, and a deactivated or
 * revoked license state can then overwrite that result.
 */
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
    {
        private async Task ActivateHLMDevice(bool online)
        {
            // The short-circuit order means the license is fetched only when online, so offline
            // calls skip registration entirely.
            if (online && await RetrieveHLMLicense(false) && HasSingleActivation)
            {
                await AddHLMAllowedDevice(_uuid);
                if (!_deviceActivated)
                {
                    await AddHLMActivatedDevice(_uuid, _machineName);
                }
                LicenseInformation.SoftActivationState = SoftActivationState.ACTIVATED;
                CheckActivationsPeriodically(_checkInterval);
            }

            // This check runs even after the block above, so a deactivated or revoked license
            // replaces ACTIVATED, and the license is fetched a second time here.
            if (CollectionHelper.In(LicenseInformation.LicenseState, new[] { LicenseState.DEACTIVATED, LicenseState.REVOKED }))
            {
                if (online && await RetrieveHLMLicense(false) && HasSingleActivation && _deviceAllowed)
                {
                    if (_pendingSoftActivation)
                    {
                        LicenseInformation.SoftActivationState = SoftActivationState.ACTIVATIONPENDING;
                    }
                    else
                    {
                        LicenseInformation.SoftActivationState = SoftActivationState.DEACTIVATED;
                    }
                }
                else
                {
                    // Being offline, a failed fetch, multiple activations or a disallowed device
                    // all end here.
                    LicenseInformation.SoftActivationState = SoftActivationState.NOTALLOWED;
                }
            }
        }
    }
}
