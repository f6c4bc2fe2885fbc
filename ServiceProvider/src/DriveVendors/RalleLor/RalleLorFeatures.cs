/*
 * Feature flags for one RalleLor drive; the drive counts as supported when either sanitize or
 * health check is supported.
 */
using Service.DriveVendors.Interfaces;

namespace Service.DriveVendors.RalleLor
{
    public record RalleLorFeatures(bool SanitizeSupported, bool HealthCheckSupported, RalleLorMediaType MediaType) : IDriveVendorFeatures
    {
        public bool Supported => SanitizeSupported || HealthCheckSupported;
    }
}
