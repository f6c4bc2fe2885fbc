/*
 * Client side of a named-pipe link to a Windows service, reached through one lazily created shared
 * instance that asks the service for its devices, requests a sanitize or health check for a drive
 * letter, and can start the service. Each request opens a new PipeClient on the same pipe, names a
 * message type while connecting, exchanges data and closes the client in a finally block. Device
 * capabilities received from the service are cached in a dictionary and read back through
 * GetFeatures. Sanitize and health-check calls set the busy flag, with change notification, while
 * they run and report results through events that each hold a single handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using System.Reflection;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;
using FenleNex.Win.SharedDependencies.Utilities.Service;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Service;

namespace RalleLor
{
    public class RalleLorProvider : INotifyPropertyChanged
    {
        private readonly string _serviceName = "RalleLorService";
        private readonly string _pipeName = "rallelor";
        /// <summary>
        /// Passed to ServiceHelper.StartAsync as its timeout argument.
        /// </summary>
        private readonly int _serviceTimeout = 500;

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Lets only one GetDevicesAsync call at a time clear and refill the device cache.
        /// </summary>
        private readonly SemaphoreSlim _getDevicesLock = new SemaphoreSlim(1, 1);

        private static RalleLorProvider _ralleLorProvider = null;

        /// <summary>
        /// Keyed by the strings the service sends; GetDevicesAsync replaces the whole dictionary on
        /// each successful refresh.
        /// </summary>
        private Dictionary<string, RalleLorFeatures> _devices;

        #region EVENTS

        private EventHandler<bool> _sanitizeFinished;
        public event EventHandler<bool> SanitizeFinished
        {
            add
            {
                // Assigns rather than combines, so the event holds at most one handler and each
                // subscription replaces the previous one.
                _sanitizeFinished = value;
            }

            remove
            {
                // Clears the handler only when the same delegate is passed; any other delegate
                // leaves the current one in place.
                if (_sanitizeFinished == value)
                {
                    _sanitizeFinished = null;
                }
            }
        }

        private EventHandler<HealthCheckFinishedEventArgs> _healthCheckFinished;
        public event EventHandler<HealthCheckFinishedEventArgs> HealthCheckFinished
        {
            add
            {
                // Same single-handler rule as SanitizeFinished: a new subscriber replaces the old
                // one.
                _healthCheckFinished = value;
            }

            remove
            {
                if (_healthCheckFinished == value)
                {
                    _healthCheckFinished = null;
                }
            }
        }

        protected virtual void OnSanitizeFinished(bool e) 
        {
            _sanitizeFinished?.Invoke(this, e);
        }

        protected virtual void OnHealthCheckFinished(HealthCheckFinishedEventArgs e)
        {
            _healthCheckFinished?.Invoke(this, e);
        }

        #endregion

        #region PUBLIC PROPERTIES

        /// <summary>
        /// Queried from the service manager on every read, with nothing cached.
        /// </summary>
        public ServiceState ServiceState
        {
            get
            {

                if (ServiceHelper.IsInstalled(_serviceName))
                {
                    if (ServiceHelper.IsRunning(_serviceName))
                    {
                        _logger.Debug($"'{_serviceName}' started");
                        return ServiceState.STARTED;
                    }
                    else
                    {
                        // An installed service that is not running is reported as ERROR, not as a
                        // separate stopped state.
                        _logger.Debug($"'{_serviceName}' not started");
                        return ServiceState.ERROR;
                    }
                }

                _logger.Debug($"'{_serviceName}' is not installed");
                return ServiceState.NOT_INSTALLED;
            }
        }

        private bool _serviseBusy = false;
        public bool ServiseBusy
        {
            get { return _serviseBusy; }
            private set
            {
                // Raises PropertyChanged only on a real change, so setting true twice notifies
                // once.
                if (value != _serviseBusy)
                {
                    _serviseBusy = value;
                    NotifyPropertyChanged();
                }
            }
        }

        #endregion

        #region PROPERTY CHANGED 

        public event PropertyChangedEventHandler? PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public static RalleLorProvider Instance
        {
            get
            {
                // Created on first access and reused afterwards; the private constructor makes
                // this the only way to get an instance.
                if (_ralleLorProvider == null)
                {
                    _ralleLorProvider = new RalleLorProvider();
                }

                return _ralleLorProvider;
            }
        }

        private RalleLorProvider()
        {
            _devices = new Dictionary<string, RalleLorFeatures>();
        }

        /// <summary>
        /// Returns cached features, or a fresh all-false UKNOWN record for a key that is not
        /// cached, so callers never get null.
        /// </summary>
        public RalleLorFeatures GetFeatures(string key)
        {
            if (_devices.TryGetValue(key, out var features))
            {
                return features;
            }

            return new RalleLorFeatures(false, false, MEDIA_TYPE.UKNOWN);
        }

        public async Task GetDevicesAsync() 
        {
            // Waits here when another refresh is still running; the finally block releases the
            // lock on every exit path.
            await _getDevicesLock.WaitAsync();

            PipeClient client = new PipeClient(_pipeName);

            try
            {
                string pipeMessageType = "GetDevices";

                _logger.Debug($"Client '{_pipeName}' waiting for connection");
                await client.WaitForConnectionAsync(pipeMessageType);
                _logger.Debug($"Connection established with message of type: '{pipeMessageType}'");

                // The cache is emptied before the reply is read, so if receiving or converting
                // fails the cache stays empty until the next successful refresh.
                _devices.Clear();

                var recievedDevices = await client.RecieveMessageAsync<Dictionary<string, (bool, bool, int)>>();

                // Each tuple maps to sanitize support, health-check support and media type; for
                // example (true, false, 2) becomes SanitizeSupported true, HealthCheckSupported
                // false, MediaType CFS.
                _devices = recievedDevices.ToDictionary(kvp => kvp.Key, kvp => new RalleLorFeatures(kvp.Value.Item1, kvp.Value.Item2, (MEDIA_TYPE)kvp.Value.Item3));

                string resultString = string.Join(", ", _devices.Select(kvp => $"\"{kvp.Key}\":\"{kvp.Value}\""));
                _logger.Debug($"Client recieved message: '{resultString}'");

                _logger.Info($"Found RalleLor devices: {_devices.Count}");
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers see a completed task whether or not
                // the refresh worked.
                _logger.Error($"Exception occured in GetDevicesAsync. Message: {e.Message}");
            }
            finally
            {
                client.Close();
                _getDevicesLock.Release();
                _logger.Debug($"Client '{_pipeName}' closed connection");
            }
        }

        /// <summary>
        /// Connects with the "SanitizeDevice" type, sends the drive letter, then reads one bool
        /// reply; returns false if any step throws.
        /// </summary>
        public async Task<bool> SanitizeDeviceAsync(string letter)
        {
            PipeClient client = new PipeClient(_pipeName);
            bool success = false;

            try
            {
                // Set inside the try so the finally block always clears it, even when the
                // connection fails.
                ServiseBusy = true;

                string pipeMessageType = "SanitizeDevice";

                _logger.Debug($"Client '{_pipeName}' waiting for connection");
                await client.WaitForConnectionAsync(pipeMessageType);
                _logger.Debug($"Connection established with message of type: '{pipeMessageType}'");

                await client.SendMessageAsync(letter);

                _logger.Info($"Sanitize requested for drive: '{letter}'");
                success = await client.RecieveMessageAsync<bool>();

                // Raised only after a reply arrives; on an exception no SanitizeFinished event
                // fires.
                OnSanitizeFinished(success);

                _logger.Info($"Sanitize result: '{success}'");
            }
            catch (Exception e)
            {
                _logger.Error($"Exception occured in SanitizeDeviceAsync. Message: {e.Message}");
            }
            finally
            {
                client.Close();
                ServiseBusy = false;
                _logger.Debug($"Client '{_pipeName}' closed connection");
            }

            return success;
        }

        /// <summary>
        /// Same connect, send and receive sequence as SanitizeDeviceAsync, but the reply carries a
        /// result flag plus a name-to-text metrics map.
        /// </summary>
        public async Task<bool> HealthCheckDeviceAsync(string letter)
        {
            PipeClient client = new PipeClient(_pipeName);
            bool success = false;

            try
            {
                ServiseBusy = true;

                string pipeMessageType = "HealthCheckDevice";

                _logger.Debug($"Client '{_pipeName}' waiting for connection");
                await client.WaitForConnectionAsync(pipeMessageType);
                _logger.Debug($"Connection established with message of type: '{pipeMessageType}'");

                await client.SendMessageAsync(letter);

                _logger.Info($"Health check requested for drive: '{letter}'");
                var healthCheckMetrics = await client.RecieveMessageAsync<(bool, Dictionary<string, string>)>();

                success = healthCheckMetrics.Item1;

                // Holds back the event and the log entry for two seconds after the reply has
                // arrived.
                await Task.Delay(2000);

                // The metrics map is parsed into typed fields by HealthCheckFinishedEventArgs;
                // missing or bad entries become zero there.
                OnHealthCheckFinished(new HealthCheckFinishedEventArgs(healthCheckMetrics.Item1, healthCheckMetrics.Item2));

                _logger.Info($"Health check result: '{healthCheckMetrics.Item1}'");

                // Not awaited, so this method returns and clears the busy flag while the device
                // refresh may still be running under its own lock.
                GetDevicesAsync();   
            }
            catch (Exception e)
            {
                _logger.Error($"Exception occured in HealthCheckDeviceAsync. Message: {e.Message}");
            }
            finally
            {
                client.Close();
                ServiseBusy = false;
                _logger.Debug($"Client '{_pipeName}' closed connection");
            }

            return success;
        }

        /// <summary>
        /// Any failure to start is logged and swallowed rather than passed to the caller.
        /// </summary>
        public async Task StartServiceASync()
        {
            try
            {
                await ServiceHelper.StartAsync(_serviceName, _serviceTimeout);
                _logger.Debug($"'{_ralleLorProvider._serviceName}' started");
            }
            catch (Exception e)
            {
                _logger.Error($"Exception occured in StartServiceASync. Message: {e.Message}");
            }
        }
    }

    public record RalleLorFeatures(bool SanitizeSupported, bool HealthCheckSupported, MEDIA_TYPE MediaType) 
    {
        /// <summary>
        /// True only when both sanitize and health check are supported.
        /// </summary>
        public bool Supported => SanitizeSupported && HealthCheckSupported;
    }

    public class HealthCheckFinishedEventArgs : EventArgs
    {
        public bool Result { get; }

        public int SpareBlockCount { get; private set; }
        public int RTBBCount { get; private set; }
        public int AverageEraseCount { get; private set; }
        public int EraseCountRecommendedLimit { get; private set; }
        public int ValidSpareBlockCount { get; private set; }
        public int ReallocatedBlockCount { get; private set; }
        public int AveragePECycles { get; private set; }
        public int MaxEraseCount { get; private set; }
        public int AvailableSpare { get; private set; }
        public int AvailableSpareThreshold { get; private set; }
        public int PercentageUsed { get; private set; }
        public float SpareLife { get; private set; }
        public float ProgrammingLife { get; private set; }
        /// <summary>
        /// The constructor sets no value here, so it reads as UKNOWN, the enum's default.
        /// </summary>
        public MEDIA_TYPE MediaType { get; private set; }

        /// <summary>
        /// Copies the result flag, then parses each metric on its own so that one missing key or
        /// unparsable value leaves just that property at zero.
        /// </summary>
        public HealthCheckFinishedEventArgs(bool result, Dictionary<string, string> metrics)
        {
            Result = result;

            // The empty catch covers a missing key, a null map and bad number text; int.Parse and
            // float.Parse follow the current culture, so for example "1.5" or "1,5" may fail
            // depending on the locale.
            try { SpareBlockCount = int.Parse(metrics[nameof(SpareBlockCount)]); } catch {}
            try { RTBBCount = int.Parse(metrics[nameof(RTBBCount)]); } catch {}
            try { AverageEraseCount = int.Parse(metrics[nameof(AverageEraseCount)]); } catch {}
            try { EraseCountRecommendedLimit = int.Parse(metrics[nameof(EraseCountRecommendedLimit)]); } catch {}
            try { ValidSpareBlockCount = int.Parse(metrics[nameof(ValidSpareBlockCount)]); } catch {}
            try { ReallocatedBlockCount = int.Parse(metrics[nameof(ReallocatedBlockCount)]); } catch {}
            try { AveragePECycles = int.Parse(metrics[nameof(AveragePECycles)]); } catch {}
            try { MaxEraseCount = int.Parse(metrics[nameof(MaxEraseCount)]); } catch {}
            try { AvailableSpare = int.Parse(metrics[nameof(AvailableSpare)]); } catch {}
            try { AvailableSpareThreshold = int.Parse(metrics[nameof(AvailableSpareThreshold)]); } catch {}
            try { PercentageUsed = int.Parse(metrics[nameof(PercentageUsed)]); } catch {}
            try { SpareLife = float.Parse(metrics[nameof(SpareLife)]); } catch {}
            try { ProgrammingLife = float.Parse(metrics[nameof(ProgrammingLife)]); } catch {}
        }
    }

    public enum MEDIA_TYPE 
    {
        /// <summary>
        /// Value zero, so it is the default, and integers from the service are cast straight onto
        /// these members in order.
        /// </summary>
        UKNOWN,
        SDC,
        CFS,
        CFX
    }
}
