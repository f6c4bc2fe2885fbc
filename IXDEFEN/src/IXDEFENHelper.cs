/*
 * Resolves a drive letter to a physical disk through two WMI association queries, then calls the
 * CliCommands wrappers synchronously to read, health-check, sanitize, eject or update that device.
 * Firmware choices come from Profiles.xml in the "IXDEFEN FirmwareUpdates" folder beside the
 * assembly. That file is deserialized once into a shared cache guarded by a lock. A device's
 * upgrade path is found by following From/To steps in that catalog. Updates share a static
 * cooldown: after a successful update, the next one waits until two seconds have passed.
 */
using log4net;
using IXDEFEN.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace IXDEFEN
{
    public static class IXDEFENHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string _firmwareUpdatesDirectoryName = "IXDEFEN FirmwareUpdates";
        private const string _profilesFileName = "Profiles.xml";
        private const string _sdFormatter = "format_sd.exe";

        private static readonly object _profilesLock = new object();
        /// <summary>
        /// Cached catalog; it stays null until a GetDeviceProfiles call loads it without throwing.
        /// </summary>
        private static DeviceProfiles _profiles;

        // Retry logic for detecting supported devices
        private const int _deviceDetectionMaxRetries = 100;
        private const int _deviceDetectionRetryInterval = 1000; // Milliseconds (milliseconds between each retry)

        #region device update delays

        /// <summary>
        /// Holds the moment the cooldown ends (update end plus the delay period), not the update
        /// end itself; MinValue means no cooldown is active.
        /// </summary>
        private static DateTime _lastUpdateEndTime = DateTime.MinValue;
        private static readonly TimeSpan _updateDelayPeriod = TimeSpan.FromSeconds(2);
        private static readonly object _delayLock = new object();

        #endregion // device update delays

        #region public methods

        public static (bool success, IXDEFENDevice device) GetSupportedDevice(string driveLetter)
        {
            // The third argument fills the retry-delay parameter. With zero retries only one
            // lookup attempt is made, so no wait happens here, and a WMI exception on that attempt
            // propagates to the caller.
            var device = GetPhysicalDeviceForVolume(driveLetter.TrimEnd('\\'), 0, _deviceDetectionMaxRetries);
            if (device == null)
            {
                return (false, null);
            }

            // GetAwaiter().GetResult() blocks until the command finishes and rethrows its
            // exception directly rather than wrapped in an AggregateException.
            var info = CliCommands.GetInfo(device).GetAwaiter().GetResult();
            if (!info.success)
            {
                return (false, null);
            }

            // A null result from Parse is reported as failure before any update chain is computed.
            var ownDevice = IXDEFENDevice.Parse(device, info.deviceProperties);
            if (ownDevice == null)
            {
                return (false, null);
            }
            ownDevice.FirmwareUpdates = DetectFirmwareUpdates(ownDevice);

            return (true, ownDevice);
        }

        public static (bool Success, Dictionary<string, IXDEFENDevice> Devices) GetSupportedDevices()
        {
            try
            {
                var result = new Dictionary<string, IXDEFENDevice>();

                var driveInfoList = DriveInfo.GetDrives()
                        .Where(d => d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable);

                foreach (var driveInfo in driveInfoList)
                {
                    // DriveInfo names end in a backslash: "E:\" is trimmed to "E:" to match the
                    // WMI logical disk ID and to serve as the result key.
                    var driveLetter = driveInfo.Name.TrimEnd('\\');
                    var attempt = GetSupportedDevice(driveLetter);
                    if (attempt.device != null)
                    {
                        result.Add(driveLetter, attempt.device);
                    }
                }

                return (true, result);
            }
            catch (Exception ex)
            {
                // An exception from any drive aborts the whole scan, so devices already found are
                // discarded and an empty dictionary is returned with a false flag.
                _logger.Error($"Exception occurred in {nameof(GetSupportedDevices)}. Message: " + ex.Message);

                return (false, new Dictionary<string, IXDEFENDevice>());
            }
        }

        public static bool EjectSupportedDevice(string driveLetter)
        {
            var device = GetPhysicalDeviceForVolume(driveLetter.TrimEnd('\\'), 0, _deviceDetectionMaxRetries);
            if (device == null)
            {
                return false;
            }

            var ejectResponse = CliCommands.Eject(device).GetAwaiter().GetResult();

            return ejectResponse.success;
        }

        public static (bool Success, IXDEFENDevice Device) HealthCheckSupportedDevice(string driveLetter)
        {
            var device = GetPhysicalDeviceForVolume(driveLetter.TrimEnd('\\'), 0, _deviceDetectionMaxRetries);
            if (device == null)
            {
                return (false, null);
            }

            var healthCheckResponse = CliCommands.HealthCheck(device).GetAwaiter().GetResult();

            // The returned flag is true whenever the physical device resolves. The health
            // command's own success flag is not consulted, and Device is whatever Parse returns
            // for its output, possibly null.
            var ownDevice = IXDEFENDevice.Parse(device, healthCheckResponse.deviceProperties);

            return (true, ownDevice);
        }

        public static bool SanitizeSupportedDevice(string driveLetter)
        {
            var device = GetPhysicalDeviceForVolume(driveLetter.TrimEnd('\\'), 0, _deviceDetectionMaxRetries);
            if (device == null)
            {
                return false;
            }

            // The formatter executable is looked for beside this assembly, while CliCommands
            // builds the CLI path from the entry assembly's directory.
            var sdFormatterPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _sdFormatter);

            var sanitizeResponse = CliCommands.Sanitize(device, sdFormatterPath).GetAwaiter().GetResult();

            return sanitizeResponse.success;
        }

        public static bool UpdateSupportedDevice(string driveLetter, string toVersion)
        {
            // The wait happens while the lock is held, so concurrent callers queue behind it.
            // Example: an update succeeds at T, setting the cooldown end to T+2s, and a call
            // arriving at T+0.5s waits about 1.5s.
            lock (_delayLock)
            {
                if (IsInFirmwareUpdateDelayPeriod())
                {
                    var remainingDelay = _lastUpdateEndTime - DateTime.UtcNow;
                    _logger.Info($"Firmware Update delay active. Waiting {remainingDelay.TotalSeconds:F1} seconds before update.");
                    Task.Delay(remainingDelay).Wait();
                }
            }

            // The requested version is matched case-insensitively against DisplayVersion, and the
            // first matching package is used; its FunctionalVersion is what the command receives.
            var fp = GetDeviceProfiles().FirmwarePackages.FirstOrDefault(fp => fp.DisplayVersion.Equals(toVersion, StringComparison.OrdinalIgnoreCase));
            if (fp == null)
            {
                _logger.Error($"Could not find firmware package for version '{toVersion}'");
                return false;
            }

            // Catalog file names use forward slashes, which are converted to the platform
            // separator and resolved under the firmware updates folder; "pkg/fw.bin" becomes
            // "...\IXDEFEN FirmwareUpdates\pkg\fw.bin".
            string binFile = Path.Combine(GetFirmwareUpdatesPath(), fp.FileName.Replace('/', Path.DirectorySeparatorChar));
            string headerFile = fp.HeaderFileName == null ? null : Path.Combine(GetFirmwareUpdatesPath(), fp.HeaderFileName.Replace('/', Path.DirectorySeparatorChar));

            // Unlike the other operations, this lookup retries. 100 retries give up to 101
            // attempts spaced 1000 ms apart, so a volume that never resolves can block this call
            // for roughly 100 seconds.
            var device = GetPhysicalDeviceForVolume(driveLetter.TrimEnd('\\'), _deviceDetectionMaxRetries, _deviceDetectionRetryInterval);
            if (device == null)
            {
                return false;
            }

            var updateResponse = CliCommands.Update(device, fp.FunctionalVersion, binFile, headerFile).GetAwaiter().GetResult();

            if (updateResponse.success)
            {
                // Set delay period after successful update
                lock (_delayLock)
                {
                    // The cooldown starts only after success; a failed update leaves the previous
                    // cooldown end untouched.
                    _lastUpdateEndTime = DateTime.UtcNow.Add(_updateDelayPeriod);
                }
            }

            return updateResponse.success;
        }

        public static DeviceProfiles GetDeviceProfiles()
        {
            // Double-checked locking: the unlocked test skips the lock once the catalog is loaded,
            // and the second test inside the lock stops two racing first callers from both
            // loading. If loading throws, the field stays null and the exception reaches the
            // caller, and the next call tries again.
            if (_profiles == null)
            {
                lock (_profilesLock)
                {
                    if (_profiles == null)
                    {
                        _profiles = LoadDeviceProfiles();
                    }
                }
            }
            return _profiles;
        }

        #endregion // public methods

        #region private methods

        private static string GetPhysicalDeviceForVolume(string driveLetter, int maxRetries = 0, int retryDelayMs = 100)
        {
            // Retries count extra attempts: 0 gives 1 attempt, 100 gives 101, and any negative
            // value still gives 1.
            var maxAttempts = Math.Max(1, maxRetries + 1); // Retry COUNT, so add 1 more for first attempt
            // Backslashes and single quotes are escaped so the drive letter stays inside the
            // single-quoted WQL string literal.
            var escapedDriveLetter = driveLetter.Replace("\\", "\\\\").Replace("'", "\\'");

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                ManagementObjectSearcher partitionSearcher = null;
                ManagementObjectSearcher driveSearcher = null;
                try
                {
                    // The first query maps the logical disk, such as "E:", to its partition; only
                    // the first associated partition is used.
                    partitionSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{escapedDriveLetter}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
                    var partition = partitionSearcher.Get().OfType<ManagementObject>().FirstOrDefault();
                    if (partition == null)
                    {
                        if (attempt < maxAttempts)
                        {
                            Thread.Sleep(retryDelayMs);
                            continue;
                        }
                        var msg = $"Failed to find partition for volume '{driveLetter}' after {maxAttempts} attempts";
                        _logger.Debug(msg);
                        return null;
                    }

                    // The second query maps that partition to its physical disk drive, whose
                    // DeviceID is the identifier handed to the CLI commands.
                    driveSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                    var drive = driveSearcher.Get().OfType<ManagementObject>().FirstOrDefault();
                    string result = drive?["DeviceID"]?.ToString();
                    // When a partition is found but no drive, the loop moves to the next attempt
                    // without sleeping.
                    if (result != null)
                    {
                        if (attempt > 1)
                        {
                            // Only log success after 2nd attempt since most devices will get on the 1st try
                            _logger.Debug($"Successfully found physical device '{result}' for volume '{driveLetter}' on attempt {attempt}/{maxAttempts}");
                        }
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are retried like a missing partition. On the last attempt the
                    // exception is logged and rethrown rather than turned into a null result.
                    if (attempt < maxAttempts)
                    {
                        _logger.Warn($"Exception occurred in {nameof(GetPhysicalDeviceForVolume)} on attempt {attempt}/{maxAttempts} for volume '{driveLetter}'. Message: {ex.Message}. Retrying in {retryDelayMs}ms...");
                        Thread.Sleep(retryDelayMs);
                    }
                    else
                    {
                        _logger.Error($"Exception occurred in {nameof(GetPhysicalDeviceForVolume)} after {maxAttempts} attempts for volume '{driveLetter}'. Message: {ex.Message}");
                        throw;
                    }
                }
                finally
                {
                    // Both searchers are created afresh and disposed on every attempt. Resetting
                    // them to null at the top of each iteration keeps an earlier attempt's
                    // searcher from being disposed again.
                    partitionSearcher?.Dispose();
                    driveSearcher?.Dispose();
                }
            }

            // Reached only when the final attempt found a partition but no drive.
            var finalMsg = $"Failed to find physical device for volume '{driveLetter}' after {maxAttempts} attempts";
            _logger.Debug(finalMsg);

            return null;
        }

        private static bool IsInFirmwareUpdateDelayPeriod()
        {
            // Both sides are UTC, so local clock changes such as daylight saving shifts neither
            // stretch nor cut the cooldown.
            return DateTime.UtcNow < _lastUpdateEndTime;
        }

        private static DeviceProfiles LoadDeviceProfiles()
        {
            // Catalog lives in the "IXDEFEN FirmwareUpdates" folder next to this assembly.
            string profilesPath = Path.Combine(GetFirmwareUpdatesPath(), _profilesFileName);
            if (!File.Exists(profilesPath))
            {
                // Propagates through GetDeviceProfiles, so every operation needing the catalog
                // fails until the file exists.
                throw new FileNotFoundException($"Could not find profiles file at {profilesPath}");
            }

            using var fs = File.OpenRead(profilesPath);
            var serializer = new XmlSerializer(typeof(DeviceProfiles));
            return (DeviceProfiles)serializer.Deserialize(fs);
        }

        private static string GetFirmwareUpdatesPath()
        {
            // GetDirectoryName returns null for a root path, which is turned into an explicit
            // exception instead of a combined path.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new InvalidOperationException("Could not determine assembly directory"), _firmwareUpdatesDirectoryName);
        }

        /// <summary>
        /// Detects available firmware updates for the given device by traversing the update chain.
        /// </summary>
        /// <param name="device">The IXDEFEN device to check for firmware updates</param>
        /// <returns>List of available firmware updates as (fromVersion, toVersion, isDestructive) tuples in chronological order</returns>
        /// <remarks>
        /// The method starts with the device's current firmware version and follows the defined
        /// upgrade path chain until no further updates are available. Each step in the chain
        /// represents a firmware update from one version to another, with the destructive flag
        /// determined by the target firmware package configuration.
        /// </remarks>
        /// <example>
        /// For a device with version "v1.0" and defined chain: v1.0 → v1.1 → v2.0:
        /// Returns: [("v1.0", "v1.1", false), ("v1.1", "v2.0", true)]
        /// </example>
        internal static List<(string fromVersion, string toVersion, bool isDestructive)> DetectFirmwareUpdates(IXDEFENDevice device)
        {
            var profiles = GetDeviceProfiles();
            // The profile is matched case-insensitively on ID against the device's Identifier, and
            // a device without a profile gets an empty list.
            var which = profiles.Devices.FirstOrDefault(d => d.ID.Equals(device.Identifier, StringComparison.OrdinalIgnoreCase));
            if (which == null)
            {
                return new List<(string, string, bool)>();
            }

            var result = new List<(string fromVersion, string toVersion, bool isDestructive)>();

            // Traverse the firmware update chain for this device type
            string currentVersion = device.FirmwareVersion ?? "";

            while (true)
            {
                // Find next update for current version
                var nextUpdate = which.FirmwareUpdates?.Updates?.FirstOrDefault(fu => fu.From.Equals(currentVersion, StringComparison.OrdinalIgnoreCase));
                // The first step whose From matches the current version wins. The loop ends only
                // when no step matches, so it depends on the catalog's chain having no cycle.
                if (nextUpdate == null)
                {
                    break; // No more updates available
                }

                // Check if target firmware package is destructive
                var targetPackage = profiles.FirmwarePackages.FirstOrDefault(fwp => fwp.DisplayVersion.Equals(nextUpdate.To, StringComparison.OrdinalIgnoreCase));
                // A target version with no matching package counts as non-destructive.
                bool isDestructive = targetPackage?.IsDestructive == true;

                result.Add((nextUpdate.From, nextUpdate.To, isDestructive));

                // Move to next version in chain
                currentVersion = nextUpdate.To;
            }

            return result;
        }

        #endregion // private methods
    }
}
