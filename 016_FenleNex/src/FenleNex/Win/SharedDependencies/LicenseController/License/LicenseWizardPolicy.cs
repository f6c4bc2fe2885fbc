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
    /// These readonly fields are assigned only by field initializers or constructors. With no
    /// initializer, each keeps its default: false, false and null.
    /// </summary>
    readonly bool autoActivateAndBypassActivationStep;
    readonly bool noSuccessMessage;
    /// <summary>
    /// A null handler means no post-activation callback. Callers must check for null before
    /// invoking it.
    /// </summary>
    readonly System.Func<LicenseInformation, bool> licenseInformationPostActivationHandler;

    #endregion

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
    #endregion
  }
}
