/*
 * Drives the native device library through static calls keyed by drive strings.
 * GetSupportedDevices enumerates devices, rebuilds a shared cache of device structs under a lock
 * and reports each drive's capability flags. The eject, sanitize and health-check calls look their
 * drive up in that cache, so a drive is usable only after an enumeration has seen it. Every native
 * status counts as success only when it equals 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RalleLor
{
    public static class RalleLorHelper
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps a drive key to its device struct and is rebuilt in full by every
        /// GetSupportedDevices call; the dictionary object itself is the lock for every read and
        /// refill.
        /// </summary>
        private static Dictionary<string, prg_dev_t> _mappedDevices = [];
        /// <summary>
        /// Enumeration runs outside the cache lock, so this separate lock keeps two threads from
        /// calling prg_list_devices and reading its array at the same time.
        /// </summary>
        private static readonly object _getDevicesLock = new();

        public static bool Init()
        {
            prg_init_args_t args = new()
            {
                script_path = "",
                driver_path = "",
                firmware_path = @".\firmware",
                log_file_path = Settings.SettingProvider.Instance.CompleteLibraryLogPath,
                dll_log_file_path = "",
                progress_file_path = "",
                log_level = 20
            };
            // Passing 0 gives a null pointer for the results argument, so no init output is read
            // back.
            Result ret = NativeMethods.prg_lib_init(ref args, 0);
            _logger.Info($"Init: {ret}");
            return ret is Result.GENERAL_SUCCESS or Result.SUCCESS_RETVAL;
        }

        public static bool Close()
        {
            Result ret = NativeMethods.prg_lib_close(0, 0);
            _logger.Info($"Close: {ret}");
            return ret is Result.GENERAL_SUCCESS or Result.SUCCESS_RETVAL;
        }

        public static Dictionary<string, (bool sanitize_supported, bool healthcheck_supported, int media_type)> GetSupportedDevices()
        {
            Dictionary<string, (bool, bool, int)> devices = [];

            try
            {
                // Listing before taking the cache lock lets drive operations keep reading the
                // previous cache while the native enumeration is in progress.
                prg_dev_t[] foundDevices = GetDevices();

                lock (_mappedDevices)
                {
                    // Clear and refill happen inside one lock, so lookups never see a half-built
                    // cache.
                    UpdateMappedDevices(foundDevices);

                    foreach (var device in _mappedDevices)
                    {
                        bool sanitize_supported = device.Value.sanitize_supported != 0;
                        bool healthcheck_supported = device.Value.healthcheck_supported != 0;
                        int media_type = (int)device.Value.media_type;
                        devices.Add(device.Key, new(sanitize_supported, healthcheck_supported, media_type));
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception, such as a duplicate drive key rethrown by UpdateMappedDevices, is
                // logged and swallowed. The cache then keeps only the devices added before the
                // failure, and the caller gets the dictionary only as far as it was built.
                _logger.Error("Exception occured in UpdateMappedDevices. Message: " + e.Message);
            }

            return devices;
        }

        public static bool EjectSupportedDevice(string driveLetter)
        {
            bool ret = false;

            // An unknown drive returns false without any native call; the sanitize and
            // health-check paths behave the same way.
            if (TryGetMappedDevice(driveLetter, out prg_dev_t device))
            {
                ret = EjectDevice(device);
                _logger.Info($"EjectDevice: {ret}");
                return ret;
            }
            else
            {
                return ret;
            }
        }

        public static bool SanitizeSupportedDevice(string driveLetter)
        {
            bool ret = false;

            if (TryGetMappedDevice(driveLetter, out prg_dev_t device))
            {
                ret = SanitizeDevice(device);
                _logger.Info($"SanitizeDevice: {ret}");
                return ret;
            }
            else
            {
                return ret;
            }
        }

        public static (bool Success, Dictionary<string, string> HealthCheckData) HealthCheckSupportedDevice(string driveLetter)
        {
            bool ret = false;
            // Converting a default struct yields every field name with default values, so callers
            // get the same keys whether or not the drive was found.
            var blankHealthCheckData = ConvertHealthCheckDataToDictionary(new());

            if (TryGetMappedDevice(driveLetter, out prg_dev_t device))
            {
                ret = HealthCheckDevice(device, out prg_health_check_data_t healthCheckData);
                _logger.Info($"HealthCheckDevice: {ret}");
                // The data is converted whatever the status, so callers must use Success to decide
                // whether to trust the values.
                var healthCheckDataDict = ConvertHealthCheckDataToDictionary(healthCheckData);
                return new(ret, healthCheckDataDict);
            }
            else
            {
                return new(ret, blankHealthCheckData);
            }
        }

        /// <summary>
        /// Copies the cached device struct out under the lock that GetSupportedDevices refills the
        /// cache under; the native call then runs on the copy, outside the lock.
        /// </summary>
        private static bool TryGetMappedDevice(string driveLetter, out prg_dev_t device)
        {
            lock (_mappedDevices)
            {
                return _mappedDevices.TryGetValue(driveLetter, out device);
            }
        }

        private static Dictionary<string, string> ConvertHealthCheckDataToDictionary(prg_health_check_data_t healthCheckData)
        {
            Dictionary<string, string> healthCheckDict = [];
            // The keys are the struct's public field names found by reflection, so renaming a
            // field changes the keys callers see.
            var fields = healthCheckData.GetType().GetFields();

            foreach (var field in fields)
            {
                healthCheckDict.Add(field.Name, field.GetValue(healthCheckData).ToString());
            }

            return healthCheckDict;
        }

        private static prg_dev_t[] GetDevices()
        {
            lock (_getDevicesLock)
            {
                prg_dev_t[] managedDevArray;
                uint length = 0;

                prg_list_devices_args args = new() {
                    cid_cache_file_path = Settings.SettingProvider.Instance.CompleteLibraryCachePath
                };

                nint unmanagedDevices = 0;
                Result ret = NativeMethods.prg_list_devices(ref unmanagedDevices, ref length, ref args);
                _logger.Debug($"GetDevices: {ret}");
                // Copies length structs from the returned pointer while the enumeration lock is
                // still held.
                NativeMethods.MarshalUnmananagedArrayToManagedArray(unmanagedDevices, length, out managedDevArray);
                return managedDevArray;
            }
        }

        private static void UpdateMappedDevices(prg_dev_t[] devices)
        {
            _mappedDevices.Clear();

            foreach (var device in devices)
            {
                try
                {
                    // Each key is drive_letter as a string plus a colon. A caller's driveLetter
                    // must match it exactly, because the default string comparer is ordinal and
                    // case-sensitive.
                    _mappedDevices.Add(device.drive_letter + ":", device);
                }
                catch(Exception e)
                {
                    _logger.Error("Exception occured in UpdateMappedDevices. Message: " + e.Message);
                    // Add throws on a repeated key, and rethrowing makes GetSupportedDevices
                    // abandon the whole refresh.
                    throw;
                }
            }
        }

        private static bool EjectDevice(prg_dev_t device)
        {
            Result ret = NativeMethods.prg_eject(ref device);
            _logger.Debug($"EjectDevice: {ret}");
            return ret is Result.GENERAL_SUCCESS or Result.SUCCESS_RETVAL;
        }

        private static bool SanitizeDevice(prg_dev_t device)
        {
            prg_sanitize_args args = new()
            {
                cid_cache_file_path = Settings.SettingProvider.Instance.CompleteLibraryCachePath
            };

            // Passing 0 for the results pointer leaves the status code as the only report of the
            // outcome.
            Result ret = NativeMethods.prg_sanitize(ref device, ref args, 0);
            _logger.Debug($"SanitizeDevice: {ret}");
            return ret is Result.GENERAL_SUCCESS or Result.SUCCESS_RETVAL;
        }

        private static bool HealthCheckDevice(prg_dev_t device, out prg_health_check_data_t healthCheckData)
        {
            prg_health_args args = new()
            {
                cid_cache_file_path = Settings.SettingProvider.Instance.CompleteLibraryCachePath
            };
            
            // The out struct reaches the caller even when the status is nonzero.
            Result ret = NativeMethods.prg_health_check(ref device, ref args, out healthCheckData);
            _logger.Debug($"HealthCheckDevice: {ret}");
            return ret is Result.GENERAL_SUCCESS or Result.SUCCESS_RETVAL;
        }
    }
}
