/*
 * Answers an IXDEFEN device-list request without reading any input: it asks the helper for
 * supported devices and sends the whole result object back over the pipe.
 */
using log4net;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.PipeMessages.IXDEFEN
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
            var result = global::IXDEFEN.IXDEFENHelper.GetSupportedDevices();
            _logger.Info($"Found devices: {result.Devices.Count}");
            server.SendMessage(result);
            // Builds text for the debug log only, after sending; each key is shown with its values
            // in braces, so key A with values x and y becomes "A: {x, y}".
            string data = string.Join(", ", result.Devices.Select((kvp) => { return $"{kvp.Key}: {{{string.Join(", ", kvp.Value)}}}"; }));
            _logger.Debug($"Server sent message: ( {result.Success}, {{ {data} }} )");
        }
    }
}
