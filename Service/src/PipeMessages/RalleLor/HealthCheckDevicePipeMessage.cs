/*
 * Serves a RalleLor health-check request: it receives a device string, runs the helper's health
 * check and returns the full result object to the client over the same pipe.
 */
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.PipeMessages.RalleLor
{
    public class HealthCheckDevicePipeMessage : IPipeMessage
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Name { get; }

        public HealthCheckDevicePipeMessage(string name)
        {
            Name = name;
        }

        public void Execute(PipeServer server)
        {
            var data = server.ReceiveMessage<string>();
            _logger.Debug($"Server received message: '{data}'");
            _logger.Info($"Started health check: '{data}'");
            var result = global::RalleLor.RalleLorHelper.HealthCheckSupportedDevice(data);
            _logger.Info($"Finished health check: '{data}'");
            server.SendMessage(result);
            // The log records just the Success flag; the client receives everything.
            _logger.Debug($"Server sent message: '{result.Success}'");
        }
    }
}
