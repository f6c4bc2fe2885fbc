namespace FenleNex.Win.SharedDependencies.LicenseController.Interfaces;

/// <summary>
/// Floating licence leased from a local TurboFloat server.
/// </summary>
internal interface ITurboFloat
{
    /// checks the licence again and acquires a lease if none is held
    Task RefreshLicense();

    /// releases the lease; call at the end of the application lifecycle
    Task Cleanup();

    /// true while a lease is held
    Task<bool> HasLease();
}
