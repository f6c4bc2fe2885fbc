using log4net;
using RalleLor;
using System.Collections.Generic;
using System.Reflection;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace RalleLorService.PipeMessages
{
  /// <summary>
  /// HealthCheckDevicePipeMessage message class.
  /// </summary>
  public class HealthCheckDevicePipeMessage : IPipeMessage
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
    public HealthCheckDevicePipeMessage(string name) : base()
    {
      Name = name;
    }

    /// <summary>
    /// Loading processing tasts.
    /// </summary>
    /// <param name="server">The named pipe server.</param>
    public void Execute(PipeServer server)
    {
      // The request payload is the device name. It is read before the health check, so a client
      // must send it first.
      string deviceName = server.ReceiveMessage<string>();
      _logger.Debug($"Server recieved message: '{deviceName}'");

      _logger.Info($"Started health check: '{deviceName}'");
      (bool, Dictionary<string, string>) result = RalleLorHelper.HealthCheckSupportedDevice(deviceName);
      _logger.Info($"Finished health check: '{deviceName}'");

      // The whole tuple, including the detail dictionary, goes back to the client. Only the bool
      // is logged, which keeps the details out of the log.
      server.SendMessage(result);
      _logger.Debug($"Server sent message: '{result.Item1}'");
    }
  }
}
