using log4net;
using Newtonsoft.Json;
using System.IO.Pipes;
using System.Reflection;
using System.Text;

namespace FenleNex.Win.SharedDependencies.Utilities.NamedPipes
{
    /// <summary>
    /// Server end of one request over a named pipe: a new instance per connection. The client's
    /// first frame is the message type, then the optional argument, then one reply. Each frame is
    /// a 4-byte length followed by UTF-8 JSON (byte mode; message mode is Windows-only).
    /// </summary>
    public class PipeServer
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Off Windows all instances of a name share one listening socket, closed with the last
        // instance; clients waiting for the next instance would then be dropped. One idle instance
        // per name keeps it open (on Windows an idle instance would take a client, so none there).
        private static readonly Dictionary<string, NamedPipeServerStream> _listeners = new Dictionary<string, NamedPipeServerStream>();

        private readonly NamedPipeServerStream _pipe;

        public string MessageType { get; private set; }

        public PipeServer(string pipeName)
        {
            if (!OperatingSystem.IsWindows())
            {
                lock (_listeners)
                {
                    if (!_listeners.ContainsKey(pipeName))
                    {
                        _listeners[pipeName] = CreatePipe(pipeName);
                    }
                }
            }
            _pipe = CreatePipe(pipeName);
        }

        public void WaitForConnection()
        {
            _pipe.WaitForConnection();
            MessageType = ReceiveMessage<string>();
        }

        public T ReceiveMessage<T>()
        {
            byte[] length = ReadExactly(4);
            byte[] data = ReadExactly(BitConverter.ToInt32(length, 0));
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        public void SendMessage<T>(T message)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            _pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
            _pipe.Write(data, 0, data.Length);
            _pipe.Flush();
        }

        public void Close()
        {
            try
            {
                _pipe.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Debug($"Exception occured in Close. Message: {ex.Message}");
            }
        }

        private static NamedPipeServerStream CreatePipe(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            _pipe.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }
}
