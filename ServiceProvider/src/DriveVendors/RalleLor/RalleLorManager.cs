/*
 * Implements the RalleLor side of the pipe protocol on top of BaseDriveVendorManager. The device
 * reply maps each key to two support flags and a media-type number; these become RalleLorFeatures
 * stored in _devices for GetFeatures. Eject and sanitize read a single bool reply, while health
 * check reads a result plus string metrics, raises HealthCheckFinished and starts a device
 * refresh. Firmware update is not offered and returns false without using the pipe.
 */
using Service.DriveVendors.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.DriveVendors.RalleLor
{
    public class RalleLorManager : BaseDriveVendorManager
    {
        /// <summary>
        /// Passes null for the firmware update message type; nothing in this class sends one.
        /// </summary>
        public RalleLorManager(string pipeName,
                               string pipeMessagePrefix,
                               string pipeMessageTypeGetDevices,
                               string pipeMessageTypeEjectDevice,
                               string pipeMessageTypeSanitizeDevice,
                               string pipeMessageTypeHealthCheckDevice) 
            : base(pipeName, 
                  pipeMessagePrefix,
                  pipeMessageTypeGetDevices,
                  pipeMessageTypeEjectDevice,
                  pipeMessageTypeSanitizeDevice,
                  pipeMessageTypeHealthCheckDevice,
                  null)
        {
        }

        public override IDriveVendorFeatures GetFeatures(string key)
        {
            // An unknown key yields an all-false feature set with UKNOWN media type rather than
            // null, so callers can read Supported directly.
            if (!_devices.TryGetValue(key, out IDriveVendorFeatures features))
            {
                return new RalleLorFeatures(false, false, RalleLorMediaType.UKNOWN);
            }
            return features;
        }

        protected override async Task ExecuteGetDevicesAsync(PipeClient client)
        {
            // The reply maps a device key to (sanitize supported, health check supported, media
            // type number). The result replaces _devices with a new dictionary instead of filling
            // the one the base class cleared.
            Dictionary<string, (bool, bool, int)> res = await client.RecieveMessageAsync<Dictionary<string, (bool, bool, int)>>();
            // The int is cast to RalleLorMediaType unchecked; numbers outside the enum are kept as
            // they are.
            _devices = res.ToDictionary(kvp => kvp.Key, kvp =>
                                                        (IDriveVendorFeatures)new RalleLorFeatures(kvp.Value.Item1,
                                                                                                   kvp.Value.Item2,
                                                                                                   (RalleLorMediaType)kvp.Value.Item3));
        }

        protected override async Task<bool> ExecuteEjectDeviceAsync(PipeClient client)
        {
            return await client.RecieveMessageAsync<bool>();
        }

        protected override async Task<bool> ExecuteSanitizeDeviceAsync(PipeClient client)
        {
            bool res = await client.RecieveMessageAsync<bool>();
            return res;
        }

        protected override async Task<bool> ExecuteHealthCheckDeviceAsync(PipeClient client)
        {
            (bool result, Dictionary<string, string> metrics) message = await client.RecieveMessageAsync<(bool, Dictionary<string, string>)>();
            //hack: wait for SMART Command Transport (SCT)
            await Task.Delay(2000);
            // Raised before returning, so handlers see the metrics before the caller gets the
            // bool.
            OnHealthCheckFinished(new RalleLorHealthCheckFinishedEventArgs(message.result, message.metrics));
            // Not awaited: the refresh waits on _getDevicesLock and opens its own pipe connection
            // while this one is still open, and its completion is not observed here.
            GetDevicesAsync();
            return message.result;
        }

        protected override Task<bool> ExecuteFirmwareUpdateDeviceAsync(PipeClient client)
        {
            // Returns false without reading from the client.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Answers false without opening a pipe, so this class never raises FirmwareUpdateFinished.
        /// </summary>
        public override Task<bool> FirmwareUpdateDeviceAsync(string letter)
        {
            return Task.FromResult(false);
        }
    }
}
