using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
  /// <summary>
  /// Configuration policy for the license wizard. Controls whether the activation step
  /// is bypassed and optionally suppresses the post-activation success message.
  /// </summary>
  public sealed class LicenseWizardPolicy
  {
    #region Members

    /// <summary>
    /// These readonly fields are assigned only by the constructor.
    /// </summary>
    readonly bool autoActivateAndBypassActivationStep;
    readonly bool noSuccessMessage;
    /// <summary>
    /// A null handler means no post-activation callback. Callers must check for null before
    /// invoking it.
    /// </summary>
    readonly System.Func<LicenseInformation, bool> licenseInformationPostActivationHandler;
    readonly bool trialsAvailable;
    readonly bool ownerInformationRequired;

    #endregion

    public LicenseWizardPolicy(bool trialsAvailable = true, bool ownerInformationRequired = false,
      bool autoActivateAndBypassActivationStep = false, bool noSuccessMessage = false,
      System.Func<LicenseInformation, bool> licenseInformationPostActivationHandler = null)
    {
      this.trialsAvailable = trialsAvailable;
      this.ownerInformationRequired = ownerInformationRequired;
      this.autoActivateAndBypassActivationStep = autoActivateAndBypassActivationStep;
      this.noSuccessMessage = noSuccessMessage;
      this.licenseInformationPostActivationHandler = licenseInformationPostActivationHandler;
    }

    #region Properties

    /// <summary>
    /// True to activate automatically and skip the manual activation step.
    /// </summary>
    public bool AutoActivateAndBypassActivationStep
    { get { return autoActivateAndBypassActivationStep; } }

    /// <summary>
    /// True to suppress the success message that normally follows a successful activation.
    /// </summary>
    public bool NoSuccessMessage
    { get { return noSuccessMessage; } }

    /// <summary>
    /// An optional callback invoked after license activation with the resulting license information.
    /// </summary>
    public System.Func<LicenseInformation, bool> LicenseInformationPostActivationHandler
    { get { return licenseInformationPostActivationHandler; } }

    /// <summary>
    /// True when the wizard may offer a trial.
    /// </summary>
    public bool TrialsAvailable
    { get { return trialsAvailable; } }

    /// <summary>
    /// True when a licence without an owner e-mail must be given its owner's details.
    /// </summary>
    public bool OwnerInformationRequired
    { get { return ownerInformationRequired; } }

    /// <summary>
    /// A licence whose paid updates are about to run out is offered an upgrade.
    /// </summary>
    public bool RequiresUpgrade(LicenseInformation licenseInformation)
    { return licenseInformation.PaidUpdatesState == PaidUpdatesState.EXTEND; }
    #endregion
  }
}
