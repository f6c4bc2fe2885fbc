/*
 * Wraps an optional IXDEFEN device as feature flags; a null Device means unsupported.
 */
using Service.DriveVendors.Interfaces;

namespace Service.DriveVendors.IXDEFEN
{
    public record IXDEFENFeatures(IXDEFENDevice? Device) : IDriveVendorFeatures
    {
        public bool Supported => Device != null;

        /// <summary>
        /// With Device null, the lifted comparison null &gt; 0 gives false, not an exception.
        /// </summary>
        public bool HasFirmwareUpdates => Device?.FirmwareUpdates.Count > 0;
    }
}
