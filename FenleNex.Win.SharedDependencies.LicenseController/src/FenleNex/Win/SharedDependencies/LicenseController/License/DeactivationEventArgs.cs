/*
 * Carries a DeactivationType with an event and exposes it only through a read-only property over a
 * readonly field.
 */
using System;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public class DeactivationEventArgs : EventArgs
    {
        private readonly DeactivationType _Deactivation_Type;

        public DeactivationType DeactivationType
        {
            get { return _Deactivation_Type; }
        }
    }
}
