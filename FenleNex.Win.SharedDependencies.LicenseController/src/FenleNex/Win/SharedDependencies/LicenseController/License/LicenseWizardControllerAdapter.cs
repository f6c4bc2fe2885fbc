/*
 * Exposes a LicenseController through the ILicenseWizardController interface by forwarding each
 * call, property and event to one wrapped controller. Activation, trial and deactivation calls
 * pass fixed boolean arguments that the wizard cannot change, and the adapter keeps no state of
 * its own.
 */
using System;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UpdateController;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
 internal sealed class LicenseWizardControllerAdapter : ILicenseWizardController
 {
  /// <summary>
  /// Binds to the shared LicenseController.Instance, so every adapter built this way wraps the same
  /// controller.
  /// </summary>
  public LicenseWizardControllerAdapter()
   : this(SharedDependencies.LicenseController.License.LicenseController.Instance)
  { }

  public LicenseWizardControllerAdapter(LicenseController controller)
  { _controller = controller; }

  public Task<bool> ActivateLicense(string serial)
  { return _controller.ActivateLicense(serial, false); }

  public Task<bool> ActivateTrial(string marketName)
  { return _controller.ActivateTrial(marketName, true, false); }

  public Task<bool> UpdateLicenseInformation(string name, string address, string email)
  { return _controller.UpdateLicenseInformation(name, address, email); }

  public Task<bool> DeactivateLicense()
  { return _controller.DeactivateLicense(false, false); }

  public LicenseInformation LicenseInformation
  { get { return _controller.LicenseInformation; } }

  public VersionInformation AllowedVersion
  { get { return _controller.AllowedVersion; } }
		
  /// <summary>
  /// Handlers are stored on the controller's own event, not in the adapter.
  /// </summary>
  public event EventHandler LicenseChangedEvent
  {
   add { _controller.LicenseChangedEvent += value; }
   remove { _controller.LicenseChangedEvent -= value; }
  }

  readonly LicenseController _controller;
 }
}
