namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types;

/// <summary>
/// Numbered explicitly from 0 to 7; UNKNOWN is the default before any information is read.
/// </summary>
public enum PaidUpdatesState
{
    /// paid updates state still unknown
    UNKNOWN = 0,

    /// paid updates state is invalid, not set by TurboActivate.GetLicenseInformation, but can be set by the app
    INVALID = 1,

    /// paid updates are incompatible with version, TA_IncompatibleUpdateError
    INCOMPATIBLE = 2,

    /// paid updates are there for the project (no subscription)
    PROJECT = 3,
    /// <summary>
    /// ACTIVE has no comment of its own; it sits between PROJECT and EXTEND in value.
    /// </summary>
    ACTIVE = 4,

    /// paid updates active but will possibly expire, TA_MajorVersionChange
    EXTEND = 5,

    /// paid updates not allowed for this licence (read by the onboarding, which shows no page for it)
    NOTALLOWED = 6,

    /// paid updates percentage exceeded (read by the onboarding, which shows no page for it)
    PERCENTAGEEXCEEDED = 7
}
