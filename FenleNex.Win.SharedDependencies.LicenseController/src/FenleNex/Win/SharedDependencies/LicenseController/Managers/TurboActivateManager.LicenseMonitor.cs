using System;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;

#nullable enable

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
    {
        /// <summary>
        /// Runs the license check again with the activation lock held.
        /// </summary>
        private async Task recheckLicenseWithLockAsync()
        {
            // Passes true and the stored grace period flag.
            await this.CheckLicenseWithLock(true, this._isCheckLicenseWithLockWithGracePeriod);
        }

        /// <summary>
        /// Checks the license at a fixed interval and raises the license changed event
        /// whenever the license state differs from the one before the check.
        /// </summary>
        /// <param name="interval">Time to wait between two checks</param>
        private async void monitorLicenseState(TimeSpan interval)
        {
            while (true)
            {
                // The first check runs only after one full interval, and the loop never ends, so
                // it lasts as long as the object.
                await Task.Delay(interval);

                var previousLicenseState = this.LicenseInformation.LicenseState;
                // The state is captured before the check so the comparison sees the effect of this
                // check alone; the grace period flag is always false here.
                await this.CheckLicenseWithLock(true, false);

                if (previousLicenseState != this.LicenseInformation.LicenseState)
                    this.OnLicenseChangedEvent();
            }
        }
    }
}
