using log4net;
using RalleLor;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace RalleLorService.PipeMessages
{
  /// <summary>
  /// GetDevicesPipeMessage message class.
  /// </summary>
  public class GetDevicesPipeMessage : IPipeMessage
  {
    #region Locals fields
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    #endregion

    #region IPipeMessage properties

    /// <summary>
    /// Gets the Request Name.
    /// </summary>
    public string Name { get; }
    #endregion

    /// <summary>
    /// Constructor for the message.
    /// </summary>
    public GetDevicesPipeMessage(string name) : base()
    {
      Name = name;
    }

    /// <summary>
    /// Loading processing tasts.
    /// </summary>
    /// <param name="server">The named pipe server.</param>
    public void Execute(PipeServer server)
    {
      // This request carries no payload, so nothing is read before the reply is sent.
      Dictionary<string, (bool, bool, int)> result = RalleLorHelper.GetSupportedDevices();
      _logger.Info($"Found RalleLor devices: {result.Count}");
      server.SendMessage(result);

      // The summary is built only after sending, so the reply does not wait on it. Each value
      // prints in ValueTuple form, e.g. "dev":"(True, False, 3)".
      string concat = string.Join(", ", result.Select(kvp => $"\"{kvp.Key}\":\"{kvp.Value}\""));
      _logger.Debug($"Server sent message: {{ {concat} }}");
    }
  }
}
