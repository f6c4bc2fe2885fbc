/*
 * Provides the shared client side of a vendor drive manager that talks to a background service
 * over a named pipe. Each public operation goes through ExecutePipeOperationAsync, which opens a
 * new PipeClient, connects with a message type built from the prefix and an operation name, and
 * sends the drive letter if one is given. It then hands the client to a subclass hook that reads
 * the reply. Subclasses fill the protected _devices map from the get-devices reply and look
 * features up in it. IsBusy with PropertyChanged reports when a pipe operation is running, and
 * three single-handler events report sanitize, health check and firmware update results.
 */
using Service.DriveVendors.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Service.DriveVendors
{
    public abstract class BaseDriveVendorManager : IDriveVendorManager, INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a device key to its vendor features. GetDevicesAsync clears it before each refresh,
        /// and the subclass's ExecuteGetDevicesAsync refills or replaces it.
        /// </summary>
        protected Dictionary<string, IDriveVendorFeatures> _devices;

        /// <summary>
        /// Name of the pipe every operation connects to; each call creates its own PipeClient on
        /// it.
        /// </summary>
        protected readonly string _pipeName;
        /// <summary>
        /// Prepended to each message type below to form the connection type, so two managers on the
        /// same pipe can be told apart.
        /// </summary>
        protected readonly string _pipeMessagePrefix;
        protected readonly string _pipeMessageTypeGetDevices;
        protected readonly string _pipeMessageTypeEjectDevice;
        protected readonly string _pipeMessageTypeSanitizeDevice;
        protected readonly string _pipeMessageTypeHealthCheckDevice;
        /// <summary>
        /// May be null; RalleLorManager passes null because it has no firmware update request.
        /// </summary>
        protected readonly string _pipeMessageTypeFirmwareUpdateDevice;

        private bool _isBusy;
        /// <summary>
        /// Each event keeps one handler in these fields rather than a multicast list; see the
        /// accessors below.
        /// </summary>
        private EventHandler<IDriveVendorHealthCheckFinishedEventArgs> _healthCheckFinished;
        private EventHandler<bool> _sanitizeFinished;
        private EventHandler<bool> _firmwareUpdateFinished;

        public abstract IDriveVendorFeatures GetFeatures(string key);


        /// <summary>
        /// Each hook runs after connecting and any send, and reads the reply from the given client.
        /// ExecuteGetDevicesAsync must leave its result in _devices.
        /// </summary>
        protected abstract Task ExecuteGetDevicesAsync(PipeClient client);
        protected abstract Task<bool> ExecuteEjectDeviceAsync(PipeClient client);
        protected abstract Task<bool> ExecuteSanitizeDeviceAsync(PipeClient client);
        protected abstract Task<bool> ExecuteHealthCheckDeviceAsync(PipeClient client);
        protected abstract Task<bool> ExecuteFirmwareUpdateDeviceAsync(PipeClient client);

        /// <summary>
        /// Public and abstract, unlike the other operations, so each vendor decides whether it goes
        /// through the pipe at all.
        /// </summary>
        public abstract Task<bool> FirmwareUpdateDeviceAsync(string letter);

        /// <summary>
        /// Lets only one GetDevicesAsync run at a time, so one refresh cannot clear _devices while
        /// another is filling it.
        /// </summary>
        protected readonly SemaphoreSlim _getDevicesLock = new SemaphoreSlim(1, 1);

        public BaseDriveVendorManager(string pipeName,
                                      string pipeMessagePrefix,
                                      string pipeMessageTypeGetDevices,
                                      string pipeMessageTypeEjectDevice,
                                      string pipeMessageTypeSanitizeDevice,
                                      string pipeMessageTypeHealthCheckDevice,
                                      string pipeMessageTypeFirmwareUpdateDevice)
        {
            _pipeName = pipeName;
            _pipeMessagePrefix = pipeMessagePrefix;
            _pipeMessageTypeGetDevices = pipeMessageTypeGetDevices;
            _pipeMessageTypeEjectDevice = pipeMessageTypeEjectDevice;
            _pipeMessageTypeSanitizeDevice = pipeMessageTypeSanitizeDevice;
            _pipeMessageTypeHealthCheckDevice = pipeMessageTypeHealthCheckDevice;
            _devices = new Dictionary<string, IDriveVendorFeatures>();
            _pipeMessageTypeFirmwareUpdateDevice = pipeMessageTypeFirmwareUpdateDevice;
        }

        /// <summary>
        /// True while ExecutePipeOperationAsync is between connecting and closing; PropertyChanged
        /// is raised only when the value actually changes.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            protected set
            {
                if (value != _isBusy)
                {
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        public event EventHandler<IDriveVendorHealthCheckFinishedEventArgs> HealthCheckFinished
        {
            add
            {
                // Assignment, not +=: adding a second handler replaces the first, so only the last
                // one added is called.
                _healthCheckFinished = value;
            }
            remove
            {
                // Removal clears the field only when the same delegate is passed; any other
                // delegate is ignored.
                if (_healthCheckFinished == value)
                {
                    _healthCheckFinished = null;
                }
            }
        }
        /// <summary>
        /// Same single-handler rule as HealthCheckFinished.
        /// </summary>
        public event EventHandler<bool> SanitizeFinished
        {
            add
            {
                _sanitizeFinished = value;
            }
            remove
            {
                if (_sanitizeFinished == value)
                {
                    _sanitizeFinished = null;
                }
            }
        }
        public event EventHandler<bool> FirmwareUpdateFinished
        {
            add
            {
                _firmwareUpdateFinished = value;
            }
            remove
            {
                if (_firmwareUpdateFinished == value)
                {
                    _firmwareUpdateFinished = null;
                }
            }
        }

        public virtual async Task GetDevicesAsync()
        {
            await _getDevicesLock.WaitAsync();
            try
            {
                // The message is null, so nothing is sent after connecting; the subclass only
                // reads the device list.
                await ExecutePipeOperationAsync<bool, string>(
                _pipeMessageTypeGetDevices,
                null,
                (async (client) =>
                {
                    // Cleared first so that a failed or empty reply leaves no stale devices from
                    // the last refresh.
                    _devices.Clear();
                    await ExecuteGetDevicesAsync(client);

                    // Each value is printed with its ToString, which for the record feature types
                    // lists their properties.
                    string keyValues = string.Join(", ", _devices.Select(kvp => $"\"{kvp.Key}\":\"{kvp.Value}\""));
                    _logger.Debug($"Client received message: '{keyValues}'");

                    _logger.Info($"Found devices: {_devices.Count}");
                    return true;
                })
                );
            }
            finally 
            { 
                // Released in finally so that an exception cannot block later refreshes.
                _getDevicesLock.Release(); 
            }
        }

        public virtual async Task<bool> SanitizeDeviceAsync(string letter)
        {
            // ExecutePipeOperationAsync sends the letter, then the subclass reads a bool reply.
            bool result = await ExecutePipeOperationAsync<bool, string>(
                _pipeMessageTypeSanitizeDevice,
                letter,
                (async (client) =>
                {
                    return await ExecuteSanitizeDeviceAsync(client);
                })
                );
            // Raised after every outcome, including the false that a caught exception produces, so
            // listeners hear back on failure too.
            OnSanitizeFinished(result);
            return result;
        }

        public virtual async Task<bool> HealthCheckDeviceAsync(string letter)
        {
            // Does not raise HealthCheckFinished itself; the subclass hook raises it with the
            // vendor's metrics.
            return await ExecutePipeOperationAsync<bool, string>(
                _pipeMessageTypeHealthCheckDevice,
                letter,
                (async (client) =>
                {
                    return await ExecuteHealthCheckDeviceAsync(client);
                })
                );
        }

        public virtual async Task<bool> EjectDeviceAsync(string letter)
        {
            return await ExecutePipeOperationAsync<bool, string>(
                _pipeMessageTypeEjectDevice,
                letter,
                (async (client) =>
                {
                    return await ExecuteEjectDeviceAsync(client);
                })
                );
        }

        /// <summary>
        /// Runs one request over a fresh pipe connection: connect with type _pipeMessagePrefix +
        /// messageType (e.g. "RalleLor" + "GetDevices" = "RalleLorGetDevices"), send the optional
        /// message, then let operation read the reply. Any exception is logged and swallowed, so
        /// callers get default(T1) (false for bool) on failure.
        /// </summary>
        public async Task<T1> ExecutePipeOperationAsync<T1, T2>(string messageType, T2 message, Func<PipeClient, Task<T1>> operation,
            [CallerMemberName] string callerName = "")
        {
            // A new client per call, closed in finally, so no connection outlives one request.
            PipeClient client = new PipeClient(_pipeName);
            T1 result = default(T1);
            try
            {
                // Set before connecting and cleared in finally, whether the operation succeeded or
                // threw.
                IsBusy = true;

                string type = _pipeMessagePrefix + messageType;

                _logger.Debug($"Client '{_pipeName}' waiting for connection");
                await client.WaitForConnectionAsync(type);
                _logger.Debug($"Connection established with message of type: '{type}'");

                // Null skips the send, which GetDevicesAsync relies on; any other value is sent
                // and logged through its ToString.
                if (message != null)
                {
                    await client.SendMessageAsync<T2>(message);
                    _logger.Info($"{callerName} requested for '{message.ToString()}'");
                }

                result = await operation.Invoke(client);
                _logger.Info($"{callerName} result: '{result}'");
            }
            catch (Exception er)
            {
                _logger.Error($"Exception occurred in {callerName}. Message: {er.Message}");
            }
            finally
            {
                client.Close();
                IsBusy = false;
                _logger.Debug($"Client '{_pipeName}' closed connection");
            }
            return result;
        }

        /// <summary>
        /// These protected virtual raisers let subclasses fire the events after their own work;
        /// each does nothing while no handler is set.
        /// </summary>
        protected virtual void OnSanitizeFinished(bool e)
        {
            _sanitizeFinished?.Invoke(this, e);
        }

        protected virtual void OnHealthCheckFinished(IDriveVendorHealthCheckFinishedEventArgs e)
        {
            _healthCheckFinished?.Invoke(this, e);
        }

        protected virtual void OnFirmwareUpdateFinished(bool e)
        {
            _firmwareUpdateFinished?.Invoke(this, e);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Static, so every vendor manager shares one logger named after BaseDriveVendorManager,
        /// not after the subclass.
        /// </summary>
        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
