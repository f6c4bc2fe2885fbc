/*
 * Adapts the base pipe-based drive manager to IXDEFEN devices by decoding that vendor's replies. A
 * device refresh replaces the cached _devices map with IXDEFENFeatures wrappers, which GetFeatures
 * and FirmwareUpdateDeviceAsync then read. Health-check results are published through an event
 * carrying the returned device, and each firmware call applies one queued update, dropping it from
 * the cache on success.
 */
using Service.DriveVendors.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.DriveVendors.IXDEFEN
{
    public class IXDEFENManager : BaseDriveVendorManager
    {

        public IXDEFENManager(string pipeName, string pipeMessagePrefix, string pipeMessageTypeGetDevices, string pipeMessageTypeEjectDevice, string pipeMessageTypeSanitizeDevice, string pipeMessageTypeHealthCheckDevice, string pipeMessageTypeFirmwareUpdateDevice) :
            base(pipeName, pipeMessagePrefix, pipeMessageTypeGetDevices, pipeMessageTypeEjectDevice, pipeMessageTypeSanitizeDevice, pipeMessageTypeHealthCheckDevice, pipeMessageTypeFirmwareUpdateDevice)
        { }

        /// <summary>
        /// An unknown key yields features wrapping a null device instead of throwing.
        /// </summary>
        public override IDriveVendorFeatures GetFeatures(string key) => _devices.TryGetValue(key, out IDriveVendorFeatures value) ? value : new IXDEFENFeatures(null);

        protected override async Task ExecuteGetDevicesAsync(PipeClient client)
        {
            (bool, Dictionary<string, IXDEFENDevice>) message = await client.RecieveMessageAsync<(bool, Dictionary<string, IXDEFENDevice>)>();
            // The whole cache is replaced on each refresh, and the boolean in the reply is
            // ignored.
            _devices = message.Item2.ToDictionary(kvp => kvp.Key, kvp => (IDriveVendorFeatures)new IXDEFENFeatures(kvp.Value));
        }

        protected override async Task<bool> ExecuteEjectDeviceAsync(PipeClient client) => await client.RecieveMessageAsync<bool>();

        protected override async Task<bool> ExecuteSanitizeDeviceAsync(PipeClient client) => await client.RecieveMessageAsync<bool>();

        protected override async Task<bool> ExecuteHealthCheckDeviceAsync(PipeClient client)
        {
            (bool, IXDEFENDevice) message = await client.RecieveMessageAsync<(bool, IXDEFENDevice)>();
            await Task.Delay(2000);
            // The event carries both the result and the device state sent back with it.
            OnHealthCheckFinished(new IXDEFENHealthCheckFinishedEventArgs(message.Item1, message.Item2));
            return message.Item1;
        }

        protected override async Task<bool> ExecuteFirmwareUpdateDeviceAsync(PipeClient client) => await client.RecieveMessageAsync<bool>();

        public override async Task<bool> FirmwareUpdateDeviceAsync(string? letter)
        {
            // Starts true, so a missing device or an update without a path reports success without
            // contacting the pipe.
            bool ret = true;
            IXDEFENFeatures? ixdefenFeatures = GetFeatures(letter) as IXDEFENFeatures;
            if (ixdefenFeatures.Device != null)
            {
                (string name, string? path, bool canSkip)? update = ixdefenFeatures.Device.FirmwareUpdates.FirstOrDefault();
                if (update != null && update.Value.path != null)
                {
                    // Sends the letter, update name and path, then reads back one boolean.
                    ret = await ExecutePipeOperationAsync<bool, (string?, string?, string?)>(_pipeMessageTypeFirmwareUpdateDevice, (letter, update.Value.name, update.Value.path), async (client) => await ExecuteFirmwareUpdateDeviceAsync(client));
                    if (ret)
                    {
                        // Dropping the applied entry lets the next call move on, while a failed
                        // update stays queued.
                        ixdefenFeatures.Device.FirmwareUpdates.Remove(update.Value);
                        _devices[letter] = ixdefenFeatures;
                    }
                }
            }
            // Raised on every path through the method, including when the pipe is skipped.
            OnFirmwareUpdateFinished(ret);
            return ret;
        }
    }
}
