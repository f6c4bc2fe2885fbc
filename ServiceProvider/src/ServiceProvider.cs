/*
 * Holds the single shared pair of vendor managers, and reports on and starts the background
 * Windows service they talk to. Both managers use the service name as their pipe name and share
 * the same operation names, each combined with the vendor prefix; for example, "IXDEFEN" +
 * "UpdateDevice" gives "IXDEFENUpdateDevice". ServiceState queries the service on every read.
 * StartServiceAsync asks the service to start and logs failures instead of throwing.
 */
using log4net;
using Service.DriveVendors.IXDEFEN;
using Service.DriveVendors.RalleLor;
using FenleNex.Win.SharedDependencies.Utilities.Service;
using System.Reflection;

namespace Service
{
    public class ServiceProvider
    {
        /// <summary>
        /// Used both as the Windows service name and as the pipe name for both managers.
        /// </summary>
        private const string IXDEFEN_SERVICE_NAME = "OffShootService";
        private const string GET_DEVICES_PIPE_MESSAGE_TYPE = "GetDevices";
        private const string EJECT_DEVICE_PIPE_MESSAGE_TYPE = "EjectDevice";
        private const string SANITIZE_DEVICE_PIPE_MESSAGE_TYPE = "SanitizeDevice";
        private const string HEALTHCHECK_DEVICE_PIPE_MESSAGE_TYPE = "HealthCheckDevice";
        /// <summary>
        /// Only the IXDEFEN manager receives this; RalleLorManager takes no firmware message type.
        /// </summary>
        private const string FIRMWARE_UPDATE_DEVICE_PIPE_MESSAGE_TYPE = "UpdateDevice";

        /// <summary>
        /// Checked fresh on each get: not installed gives NOT_INSTALLED, installed but not running
        /// gives ERROR, and running gives STARTED.
        /// </summary>
        public ServiceState ServiceState
        {
            get
            {
                if (ServiceHelper.IsInstalled(IXDEFEN_SERVICE_NAME))
                {
                    if (ServiceHelper.IsRunning(IXDEFEN_SERVICE_NAME))
                    {
                        _logger.Debug("'OffShootService' started");
                        return ServiceState.STARTED;
                    }
                    else
                    {
                        _logger.Debug("'OffShootService' not started");
                        return ServiceState.ERROR;
                    }
                }
                else
                {
                    _logger.Debug("'OffShootService' is not installed");
                    return ServiceState.NOT_INSTALLED;
                }
            }
        }
        public RalleLorManager RalleLorManager { get; private set; }
        public IXDEFENManager IXDEFENManager { get; private set; }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to ServiceHelper.StartAsync as its timeout.
        /// </summary>
        private readonly int _serviceTimeout = 500;

        private static ServiceProvider _serviceProvider = null;
        /// <summary>
        /// Created on first access and reused afterwards; the constructor is private, so this is
        /// the only way to get an instance.
        /// </summary>
        public static ServiceProvider Instance
        {
            get
            {
                if (_serviceProvider == null)
                {
                    _serviceProvider = new ServiceProvider();
                }
                return _serviceProvider;
            }
        }

        private ServiceProvider()
        {
            // Both managers talk to the same service pipe. Only the prefix ("RalleLor" or "IXDEFEN")
            // tells the service which vendor a request is for.
            RalleLorManager = new RalleLorManager(IXDEFEN_SERVICE_NAME, "RalleLor",
                                                   GET_DEVICES_PIPE_MESSAGE_TYPE,
                                                   EJECT_DEVICE_PIPE_MESSAGE_TYPE,
                                                   SANITIZE_DEVICE_PIPE_MESSAGE_TYPE,
                                                   HEALTHCHECK_DEVICE_PIPE_MESSAGE_TYPE);
            IXDEFENManager = new IXDEFENManager(IXDEFEN_SERVICE_NAME, "IXDEFEN",
                                                   GET_DEVICES_PIPE_MESSAGE_TYPE,
                                                   EJECT_DEVICE_PIPE_MESSAGE_TYPE,
                                                   SANITIZE_DEVICE_PIPE_MESSAGE_TYPE,
                                                   HEALTHCHECK_DEVICE_PIPE_MESSAGE_TYPE,
                                                   FIRMWARE_UPDATE_DEVICE_PIPE_MESSAGE_TYPE);
        }

        public async Task StartServiceAsync()
        {
            try
            {
                // Failures are logged and swallowed, so callers learn the outcome from
                // ServiceState rather than from an exception.
                await ServiceHelper.StartAsync(IXDEFEN_SERVICE_NAME, _serviceTimeout);
                _logger.Debug("'OffShootService' started");
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occured in StartServiceASync. Message: {ex.Message}");
            }
        }
    }
}
