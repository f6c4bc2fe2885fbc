using Newtonsoft.Json;
using System.IO.Pipes;
using System.Text;

namespace FenleNex.Win.SharedDependencies.Utilities.NamedPipes
{
    /// <summary>
    /// Client end of one request over a named pipe (see PipeServer for the framing): connect and
    /// send the message type, then the optional argument, then read the one reply.
    /// </summary>
    public class PipeClient
    {
        private const int _connectTimeout = 5000;

        private readonly NamedPipeClientStream _pipe;

        public PipeClient(string pipeName)
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public async Task WaitForConnectionAsync(string messageType)
        {
            await _pipe.ConnectAsync(_connectTimeout);
            await SendMessageAsync(messageType);
        }

        public async Task SendMessageAsync<T>(T message)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            await _pipe.WriteAsync(BitConverter.GetBytes(data.Length), 0, 4);
            await _pipe.WriteAsync(data, 0, data.Length);
            await _pipe.FlushAsync();
        }

        public async Task<T> RecieveMessageAsync<T>()
        {
            byte[] length = new byte[4];
            await _pipe.ReadExactlyAsync(length, 0, 4);
            byte[] data = new byte[BitConverter.ToInt32(length, 0)];
            await _pipe.ReadExactlyAsync(data, 0, data.Length);
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        public void Close()
        {
            _pipe.Dispose();
        }
    }
}
