/*
 * Health-check completion data, exposing only whether the check passed.
 */
namespace Service.DriveVendors.Interfaces
{
    public interface IDriveVendorHealthCheckFinishedEventArgs
    {
        bool Result { get; }
    }
}
