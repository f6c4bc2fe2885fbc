/*
 * Serves an IXDEFEN update request: it receives a tuple of three strings (device, old version, new
 * version), asks the helper to update the device to the new version and replies with the helper's
 * result.
 */
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.PipeMessages.IXDEFEN
{
    public class UpdateDevicePipeMessage : IPipeMessage
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Name { get; }

        public UpdateDevicePipeMessage(string name)
        {
            Name = name;
        }

        public void Execute(PipeServer server)
        {
            (var data, var oldVersion, var newVersion) = server.ReceiveMessage<(string, string, string)>();
            _logger.Debug($"Server received message: '{data}, {oldVersion}', '{newVersion}'");
            _logger.Info($"Started updating: '{data}' from '{oldVersion}' to '{newVersion}'");
            // Only the device and the new version reach the helper; the old version appears in the
            // log messages alone.
            var result = global::IXDEFEN.IXDEFENHelper.UpdateSupportedDevice(data, newVersion);
            _logger.Info($"Finished updating: '{data}' from '{oldVersion}' to '{newVersion}' - Result: {result}");
            server.SendMessage(result);
            _logger.Debug($"Server sent message: '{result}'");
        }
    }
}
