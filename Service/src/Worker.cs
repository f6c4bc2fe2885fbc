/*
 * Runs the named-pipe server behind the hosted service. The constructor registers each handler
 * with the shared provider under a fixed message name. StartAsync initializes the RalleLor helper
 * and then starts a background thread that accepts clients one at a time on the pipe named by
 * Name. Each accepted connection gets its own thread, which looks up the handler by the client's
 * message type, runs it and always closes the connection. StopAsync only clears the flag that
 * keeps the accept loop going.
 */
using log4net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Service.PipeMessages;
using Service.PipeMessages.RalleLor;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service
{
    public class Worker : BackgroundService
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Every PipeServer is created with this pipe name, so clients must connect to the same
        /// name.
        /// </summary>
        private const string Name = "OffShootService";
        /// <summary>
        /// Read by the accept loop and cleared by StopAsync.
        /// </summary>
        private bool _isRunning;

        public Worker(ILogger<Worker> logger)
        {
            // These names are the message types that clients must send, matched exactly by the
            // provider. The RalleLor classes come in through the using directive; the IXDEFEN ones
            // are fully qualified because both sets share class names.
            PipeMessageProvider.Instance.AddPipeMessage(new GetDevicesPipeMessage("RalleLorGetDevices"));
            PipeMessageProvider.Instance.AddPipeMessage(new EjectDevicePipeMessage("RalleLorEjectDevice"));
            PipeMessageProvider.Instance.AddPipeMessage(new SanitizeDevicePipeMessage("RalleLorSanitizeDevice"));
            PipeMessageProvider.Instance.AddPipeMessage(new HealthCheckDevicePipeMessage("RalleLorHealthCheckDevice"));

            PipeMessageProvider.Instance.AddPipeMessage(new PipeMessages.IXDEFEN.GetDevicesPipeMessage("IXDEFENGetDevices"));
            PipeMessageProvider.Instance.AddPipeMessage(new PipeMessages.IXDEFEN.EjectDevicePipeMessage("IXDEFENEjectDevice"));
            PipeMessageProvider.Instance.AddPipeMessage(new PipeMessages.IXDEFEN.SanitizeDevicePipeMessage("IXDEFENSanitizeDevice"));
            PipeMessageProvider.Instance.AddPipeMessage(new PipeMessages.IXDEFEN.HealthCheckDevicePipeMessage("IXDEFENHealthCheckDevice"));
            PipeMessageProvider.Instance.AddPipeMessage(new PipeMessages.IXDEFEN.UpdateDevicePipeMessage("IXDEFENUpdateDevice"));
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            // Runs synchronously before the server thread exists, so no RalleLor handler can
            // execute before it completes.
            RalleLor.RalleLorHelper.Init();

            _isRunning = true;
            Thread schrodinbgerThread = new Thread(ServerLoop);
            // As a background thread, it does not keep the process alive once the host shuts down.
            schrodinbgerThread.IsBackground = true;
            schrodinbgerThread.Start();
            _logger.Info("Service started");
            return base.StartAsync(cancellationToken);
        }

        private void ServerLoop()
        {
            // After StopAsync clears the flag, the loop exits only when the ProcessNextClient call
            // in progress returns.
            while (_isRunning)
            {
                ProcessNextClient();
            }
        }

        private void ProcessNextClient()
        {
            try
            {
                // A new server instance for each client lets the previous connection carry on in
                // its own thread while this one waits.
                PipeServer server = new PipeServer(Name);
                _logger.Debug($"Server '{Name}' waiting for connection");
                server.WaitForConnection();
                _logger.Debug($"Connection established with message of type: '{server.MessageType}'");
                // The client is served on a new foreground thread, so this loop can go straight
                // back to accepting connections.
                Thread readThread = new Thread(ProcessClientThread);
                readThread.Start(server);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the loop tries again with a new server
                // on its next pass.
                _logger.Warn($"Exception occured in ProcessNextClient. Message: {ex.Message}");
            }
        }

        private void ProcessClientThread(object obj)
        {
            // Cast back from the object argument passed to Thread.Start.
            PipeServer server = (PipeServer)obj;
            try
            {
                // MessageType is the type the client announced on connecting; an unregistered
                // value makes the provider return null.
                IPipeMessage pipeMessage = PipeMessageProvider.Instance.GetPipeMessage(server.MessageType);
                if (pipeMessage != null)
                {
                    pipeMessage.Execute(server);
                }
                else
                {
                    _logger.Debug($"Message of '{server.MessageType}' is uknown");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occured in Start. Message: {ex.Message}");
            }
            finally
            {
                // Closing in finally releases the connection whether the handler succeeded, threw,
                // or the type was unknown.
                server.Close();
                _logger.Debug($"Server '{Name}' closed connection");
            }
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Ends the accept loop after its current pass; client threads already running are not
            // waited for.
            _isRunning = false;
            _logger.Info("Service stopped");
            return base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// All work runs on the threads started in StartAsync, so this completes at once.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
        }
    }
}
