/*
 * Contract for a vendor drive manager: features are looked up per drive key, device operations run
 * asynchronously, and busy state arrives through property-change notifications alongside
 * completion events.
 */
using System.ComponentModel;

namespace Service.DriveVendors.Interfaces
{
    public interface IDriveVendorManager : INotifyPropertyChanged
    {
        bool IsBusy { get; }

        event EventHandler<IDriveVendorHealthCheckFinishedEventArgs> HealthCheckFinished;
        event EventHandler<bool> SanitizeFinished;

        IDriveVendorFeatures GetFeatures(string key);
        Task GetDevicesAsync();
        Task<bool> SanitizeDeviceAsync(string letter);
        Task<bool> HealthCheckDeviceAsync(string letter);
        Task<bool> EjectDeviceAsync(string letter);
        Task<bool> FirmwareUpdateDeviceAsync(string letter);
    }
}
