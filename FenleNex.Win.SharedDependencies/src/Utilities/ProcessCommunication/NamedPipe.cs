using log4net;
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;
using System.Reflection;

namespace FenleNex.Win.SharedDependencies.Utilities.ProcessCommunication
{
    /// <summary>
    /// A named pipe that takes one value of T per connection and hands it to OnRequest, so a second instance of an
    /// app can pass its arguments to the running one. Uses the framing of PipeServer/PipeClient: the client sends the
    /// type name, then the value, and waits for the server's acknowledgement.
    /// </summary>
    public class NamedPipe<T>
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _name;
        private Thread _listener;

        public event Action<T> OnRequest;

        public NamedPipe(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Starts listening on a background thread; each value received is handed to OnRequest on that thread.
        /// </summary>
        public void Start()
        {
            if (_listener != null)
                return;

            _listener = new Thread(Listen) { IsBackground = true, Name = $"NamedPipe {_name}" };
            _listener.Start();
        }

        /// <summary>
        /// Sends one value to the pipe of that name and waits until the listener has received it.
        /// </summary>
        public static void Send(string name, T value)
        {
            var client = new PipeClient(name);
            try
            {
                client.WaitForConnectionAsync(typeof(T).Name).GetAwaiter().GetResult();
                client.SendMessageAsync(value).GetAwaiter().GetResult();
                client.RecieveMessageAsync<bool>().GetAwaiter().GetResult();
            }
            finally
            {
                client.Close();
            }
        }

        private void Listen()
        {
            while (true)
            {
                T request;
                PipeServer server;
                try
                {
                    server = new PipeServer(_name);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Exception occured while opening pipe '{_name}', no more requests are taken. Error: {ex.Message}");
                    return;
                }

                try
                {
                    server.WaitForConnection();
                    request = server.ReceiveMessage<T>();
                    server.SendMessage(true);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Exception occured while receiving on pipe '{_name}'. Error: {ex.Message}");
                    continue;
                }
                finally
                {
                    server.Close();
                }

                try
                {
                    OnRequest?.Invoke(request);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Exception occured while handling a request of pipe '{_name}'. Error: {ex.Message}");
                }
            }
        }
    }
}
