/*
 * Carries a health check result and copies the media type, firmware version and health from the
 * device when one is given.
 */
using Service.DriveVendors.Interfaces;

namespace Service.DriveVendors.IXDEFEN
{
    public class IXDEFENHealthCheckFinishedEventArgs : IDriveVendorHealthCheckFinishedEventArgs
    {
        public bool Result { get; }

        public string MediaType { get; private set; }

        public string FirmwareVersion { get; set; }

        public double Health { get; set; }

        public IXDEFENHealthCheckFinishedEventArgs(bool result, IXDEFENDevice? device)
        {
            Result = result;

            // With no device, the text fields become empty strings and Health becomes 0, so these
            // start out non-null.
            MediaType = device?.MediaType ?? string.Empty;
            FirmwareVersion = device?.FirmwareVersion ?? string.Empty;
            Health = device?.Health ?? 0;
        }
    }

}
