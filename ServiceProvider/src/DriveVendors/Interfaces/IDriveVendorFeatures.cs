/*
 * Minimal contract for vendor drive features: whether the drive is supported.
 */
namespace Service.DriveVendors.Interfaces
{
    public interface IDriveVendorFeatures
    {
        bool Supported { get; }
    }
}
