/*
 * Event data holding one read-only DeactivationType, set once by the constructor, for handlers of
 * a deactivation event.
 */
using System;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public class DeactivationEventArgs : EventArgs
    {
        public DeactivationType Deactivation { get; }

        public DeactivationEventArgs(DeactivationType deactivation)
        {
            Deactivation = deactivation;
        }
    }
}
