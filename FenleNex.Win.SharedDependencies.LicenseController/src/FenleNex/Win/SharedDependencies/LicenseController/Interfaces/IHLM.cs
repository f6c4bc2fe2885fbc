using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

namespace FenleNex.Win.SharedDependencies.LicenseController.Interfaces;

/// <summary>
/// Interface for project-license activation/deactivation
/// </summary>
internal interface IHLM
{
    /// <summary>
    /// Returns true when project license has single activation permissions.
    /// When true additional activations are not allowed.
    /// </summary>
    bool HasSingleActivation { get; }
    /// <summary>
    ///     Returns true when project-license has minimum one activation in use or floating license was activated.
    /// </summary>
    bool ActivationsInUse { get; }

    /// <summary>
    ///     Returns true when project license was successfully retrieved
    /// </summary>
    bool HLMLicenseRetrieved { get; }

    /// <summary>
    ///     Returns information for floating conversion
    /// </summary>
    public ConversionToFloatingLicense ConvertibleToFloatingLicense { get; }

    /// event elevating pending soft deactivation
    event EventHandler<DeactivationEventArgs> DeactivatedEvent;

    /// <summary>
    ///     Checks HLM server for project license information and checks license state.
    ///     If no local project license found, propagates original license activation
    /// </summary>
    Task<bool> RetrieveHLMLicense(bool fetch = false);

    /// <summary>
    ///     Initiates removal of active application and project license activations
    /// </summary>
    /// <param name="softDeactivation">true: deactivation marked as pending; false: immediate deactivation</param>
    /// <returns>
    ///     true: pending deactivation or deactivation succeeded,
    ///     false: operation was not successful will be throwing TurboActivate exceptions
    /// </returns>
    Task<bool> RemoveAllActivations(bool softDeactivation);

    /// <summary>
    ///     Throws away all "deactivated but not yet removed" DACs
    /// </summary>
    void IgnorePendingSoftActivation();

    /// tells HLM to revoke the access token and remove all of the activations for this device;
    Task<bool> RevokeHLMAccessToken();

    /// event elevating pending soft deactivation
    event EventHandler<DeactivationEventArgs> DeactivatedAlertEvent;

    /// <summary>
    /// Convert the active online activation with project license to a locally stored floating license
    /// </summary>
    /// <returns>conversion state </returns>
    Task<bool> ConvertToFloating();
}
