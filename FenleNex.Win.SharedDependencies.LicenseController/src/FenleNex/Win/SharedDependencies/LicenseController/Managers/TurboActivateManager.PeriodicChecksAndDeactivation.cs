using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using wyDay.TurboActivate;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers;

/// <summary>
/// Real-world implementation of licensing using wyDay's TurboActivate
/// </summary>
internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
{
    #region Periodic Activation Checks
    /// <summary>
    /// Check periodically for active license status every <paramref name="timeSpan"/>
    /// </summary>
    /// <param name="timeSpan"></param>
    private void CheckActivationsPeriodicallyAtInterval(TimeSpan timeSpan)
        => CheckActivationAtInterval(timeSpan, _checkActivationsPeriodicallyCancellationToken);

    /// <summary>
    /// Stops the periodic activation checks
    /// </summary>
    private void StopCheckingActivationsPeriodically()
        => _checkActivationsPeriodicallyCancellationToken.Cancel();
    #endregion Periodic Activation Checks

    #region Trial
    /// <summary>
    /// Flags used for trial activation
    /// </summary>
    private static TA_Flags GetTrialFlags(bool _)
        => TA_Flags.TA_USER | TA_Flags.TA_VERIFIED_TRIAL;
    #endregion Trial

    #region Deactivation
    /// <summary>
    /// Deactivates the license and, after the grace period, raises the deactivation events if the license state has changed
    /// </summary>
    private async Task DeactivateAndNotify(bool eraseProductKey, DeactivationType deactivationType)
    {
        // Captured before deactivating so the later comparison sees the state as it was before the
        // call.
        var before = LicenseInformation.LicenseState;
        // When deactivation reports failure, nothing waits and no event is raised.
        if (await DeactivateLicenseWithLock(eraseProductKey, false))
        {
            // The grace period is read as seconds, e.g. a value of 5 waits five seconds before the
            // state is read again. A negative value makes Task.Delay throw.
            await Task.Delay(TimeSpan.FromSeconds(_deactivationGracePeriod));
            // Both conditions must hold, so an unchanged state never raises events.
            if (LicenseInformation.LicenseState == LicenseState.LICENSED
                && before != LicenseInformation.LicenseState)
            {
                // The deactivation event is always raised before the license-changed event.
                OnDeactivatedEvent(deactivationType);
                OnLicenseChangedEvent();
            }
        }
    }
    #endregion Deactivation
}
