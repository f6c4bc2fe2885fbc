/*
 * Answers a RalleLor device-list request without reading input: it sends the helper's key/value
 * collection of supported devices straight to the client.
 */
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.PipeMessages.RalleLor
{
    public class GetDevicesPipeMessage : IPipeMessage
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Name { get; }

        public GetDevicesPipeMessage(string name)
        {
            Name = name;
        }

        public void Execute(PipeServer server)
        {
            var result = global::RalleLor.RalleLorHelper.GetSupportedDevices();
            _logger.Info($"Found devices: {result.Count}");
            server.SendMessage(result);
            // Log text only; each pair is written in a JSON-like form, so key A with value B gives
            // "A":"B".
            string data = string.Join(", ", result.Select((kvp) => { return $"\"{kvp.Key}\":\"{kvp.Value}\""; }));
            _logger.Debug($"Server sent message: {{ {data} }}");
        }
    }
}
