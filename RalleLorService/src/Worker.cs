/*
 * Runs a named-pipe request server for the service. The constructor registers four message
 * handlers by name in the shared PipeMessageProvider. StartAsync initialises the RalleLor helper
 * and starts a background accept loop, and each accepted connection is handed to a thread of its
 * own. That thread looks up the handler by the connection's MessageType, lets it exchange data
 * over the pipe, and closes the pipe in every case. StopAsync clears _isRunning, which the accept
 * loop reads between connections.
 */
using log4net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalleLor;
using RalleLorService.PipeMessages;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RalleLorService
{
  public class Worker : BackgroundService
  {
    #region Locals fields
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private bool _isRunning = false;
    private readonly string _pipeName = "rallelor";
    #endregion

    #region Constructor
    /// <summary>
    /// The names given here must match the MessageType a client sends; for example "EjectDevice"
    /// selects EjectDevicePipeMessage.
    /// </summary>
    public Worker(ILogger<Worker> logger) : base()
    {
      PipeMessageProvider.Instance.AddPipeMessage(new GetDevicesPipeMessage("GetDevices"));
      PipeMessageProvider.Instance.AddPipeMessage(new EjectDevicePipeMessage("EjectDevice"));
      PipeMessageProvider.Instance.AddPipeMessage(new SanitizeDevicePipeMessage("SanitizeDevice"));
      PipeMessageProvider.Instance.AddPipeMessage(new HealthCheckDevicePipeMessage("HealthCheckDevice"));
    }
    #endregion

    #region Methods
    public override Task StartAsync(CancellationToken cancellationToken)
    {
      bool initRalleLor = RalleLorHelper.Init();

      _isRunning = true;
      // IsBackground lets the process exit without waiting for this thread.
      Thread thread = new Thread(ServerLoop)
      {
        IsBackground = true
      };
      thread.Start();

      _logger.Info("Service started");
      return base.StartAsync(cancellationToken);
    }

    private void ServerLoop()
    {
      // The flag is read once per iteration, so the loop ends only after the current
      // ProcessNextClient call returns.
      while (_isRunning)
      {
        ProcessNextClient();
      }
    }

    private void ProcessNextClient()
    {
      try
      {
        // A fresh PipeServer for each client lets the loop accept the next connection while
        // earlier clients are still served on their own threads.
        FenleNex.Win.SharedDependencies.Utilities.NamedPipes.PipeServer pipeServer = new FenleNex.Win.SharedDependencies.Utilities.NamedPipes.PipeServer(_pipeName);

        _logger.Debug($"Server '{_pipeName}' waiting for connection");
        pipeServer.WaitForConnection();
        _logger.Debug($"Connection established with message of type: '{pipeServer.MessageType}'");

        Thread thread = new Thread(ProcessClientThread);
        thread.Start(pipeServer);
      }
      catch (System.Exception ex)
      {
        // Errors are logged and swallowed, so the accept loop keeps running.
        _logger.Warn($"Exception occured in ProcessNextClient. Message: {ex.Message}");
      }
    }

    private void ProcessClientThread(object obj)
    {
      var server = (FenleNex.Win.SharedDependencies.Utilities.NamedPipes.PipeServer)obj;
      try
      {
        // An unregistered type yields null and is only logged, and the pipe is still closed in
        // finally.
        var message = PipeMessageProvider.Instance.GetPipeMessage(server.MessageType);
        if (message != null)
        {
          message.Execute(server);
        }
        else
        {
          _logger.Debug($"Message of '{server.MessageType}' is uknown");
        }
      }
      catch (System.Exception ex)
      {
        _logger.Error($"Exception occured in Start. Message: {ex.Message}");
      }
      finally
      {
        // Runs after success, an unknown type or an exception, so every accepted connection is
        // released.
        server.Close();
        _logger.Debug($"Server '{_pipeName}' closed connection");
      }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
      _isRunning = false;

      _logger.Info("Service stopped");
      return base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) { }
    #endregion
  }
}
