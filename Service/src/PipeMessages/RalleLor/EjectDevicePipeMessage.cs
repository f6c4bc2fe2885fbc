/*
 * Serves a RalleLor eject request on a connected pipe: it reads a device string, calls the
 * RalleLor helper's eject method and sends that call's result back. One receive comes before one
 * send.
 */
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.PipeMessages.RalleLor
{
    public class EjectDevicePipeMessage : IPipeMessage
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Name { get; }

        public EjectDevicePipeMessage(string name)
        {
            Name = name;
        }

        public void Execute(PipeServer server)
        {
            var data = server.ReceiveMessage<string>();
            _logger.Debug($"Server received message: '{data}'");
            _logger.Info($"Started ejecting: '{data}'");
            // Blocks this client's thread until the eject finishes; other clients run on their own
            // threads.
            var result = global::RalleLor.RalleLorHelper.EjectSupportedDevice(data);
            _logger.Info($"Finished ejecting: '{data}'");
            server.SendMessage(result);
            _logger.Debug($"Server sent message: '{result}'");
        }
    }
}
