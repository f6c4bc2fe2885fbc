using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
  /// <summary>
  /// A problem encountered while installing or activating a license or trial.
  /// Holds the failed operation, the <see cref="LicenseError"/> classification,
  /// and optional remote-service endpoint details (<c>ServiceName</c>, <c>EndpointName</c>).
  /// </summary>
  public sealed class LicenseWizardError
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseWizardError"/> class.
    /// </summary>
    /// <param name="operation">The operation during which the error occurred.</param>
    /// <param name="code">The license error code classifying the problem.</param>
    /// <param name="serviceName">Optional remote service name; defaults to an empty string.</param>
    /// <param name="endpointName">Optional remote endpoint name; defaults to an empty string.</param>
    public LicenseWizardError(LicenseWizardOperation operation, LicenseError code, string? serviceName = default, string? endpointName = default)
    {
      // The operation and code are stored as given. Only the two optional names are normalized.
      this.operation = operation;
      this.code = code;
      // A null or omitted name becomes an empty string, so ServiceName never returns null and
      // callers can test for an empty value instead.
      this.serviceName = serviceName ?? string.Empty;
      this.endpointName = endpointName ?? string.Empty;
    }
    #endregion

    #region Members

    /// <summary>
    /// All fields are readonly and set only in the constructor, so an error instance never changes
    /// after it is created.
    /// </summary>
    private readonly LicenseWizardOperation operation;
    private readonly LicenseError code;
    private readonly string serviceName;
    private readonly string endpointName;

    #endregion

    #region Properties

    /// <summary>
    /// The wizard step during which the error occurred.
    /// </summary>
    public LicenseWizardOperation Operation
    { get { return operation; } }

    /// <summary>
    /// The license error code classifying the problem.
    /// </summary>
    public LicenseError Code
    { get { return code; } }

    /// <summary>
    /// The remote service name; empty when not applicable.
    /// </summary>
    public string ServiceName
    { get { return serviceName; } }

    /// <summary>
    /// The remote endpoint name; empty when not applicable.
    /// </summary>
    public string EndpointName
    { get { return endpointName; } }

    #endregion
  }
}
