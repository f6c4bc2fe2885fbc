/*
 * Serves an IXDEFEN sanitize request: it receives one string from the client, hands it to the
 * helper's sanitize call and replies with the helper's result. The pipe order is one receive
 * followed by one send.
 */
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.PipeMessages.IXDEFEN
{
    public class SanitizeDevicePipeMessage : IPipeMessage
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Name { get; }

        public SanitizeDevicePipeMessage(string name)
        {
            Name = name;
        }

        public void Execute(PipeServer server)
        {
            var data = server.ReceiveMessage<string>();
            _logger.Debug($"Server received message: '{data}'");
            _logger.Info($"Started sanitizing: '{data}'");
            var result = global::IXDEFEN.IXDEFENHelper.SanitizeSupportedDevice(data);
            _logger.Info($"Finished sanitizing: '{data}'");
            // The client gets no reply until sanitizing has finished.
            server.SendMessage(result);
            _logger.Debug($"Server sent message: '{result}'");
        }
    }
}
