// Stand-in for the SimpleTcp package, which is not served: a TCP client with only the members that
// LanviRio.SerialClient calls, working over System.Net.Sockets.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleTcp
{
    public class ClientConnectedEventArgs : EventArgs
    {
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
    }

    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public class SimpleTcpClientEvents
    {
        public event EventHandler<ClientConnectedEventArgs> Connected = delegate { };

        public event EventHandler<ClientDisconnectedEventArgs> Disconnected = delegate { };

        public event EventHandler<DataReceivedEventArgs> DataReceived = delegate { };

        internal void OnConnected(object sender) => Connected(sender, new ClientConnectedEventArgs());

        internal void OnDisconnected(object sender) => Disconnected(sender, new ClientDisconnectedEventArgs());

        internal void OnDataReceived(object sender, byte[] data) => DataReceived(sender, new DataReceivedEventArgs(data));
    }

    /// <summary>
    /// Connects to "address:port"; a background read raises DataReceived for each chunk, and
    /// Disconnected when the peer closes the line or Disconnect is called.
    /// </summary>
    public class SimpleTcpClient : IDisposable
    {
        private const int RetryMs = 250;

        private readonly string _host;

        private readonly int _port;

        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();

        private TcpClient _client;

        public SimpleTcpClient(string ipPort)
        {
            var separator = ipPort.LastIndexOf(':');
            _host = ipPort.Substring(0, separator);
            _port = int.Parse(ipPort.Substring(separator + 1));
        }

        public SimpleTcpClientEvents Events { get; } = new SimpleTcpClientEvents();

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Tries again every 250 ms until connected; throws TimeoutException when timeoutMs runs
        /// out, and OperationCanceledException when the client is disposed meanwhile.
        /// </summary>
        public void ConnectWithRetries(int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var client = new TcpClient();
                try
                {
                    if (client.ConnectAsync(_host, _port).Wait(RetryMs, _disposed.Token))
                    {
                        _client = client;
                        IsConnected = true;
                        Events.OnConnected(this);
                        Task.Run(() => Read(client));
                        return;
                    }
                }
                catch (AggregateException)
                {
                }

                client.Dispose();
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException($"Unable to connect to {_host}:{_port}");
                }

                _disposed.Token.WaitHandle.WaitOne(RetryMs);
                _disposed.Token.ThrowIfCancellationRequested();
            }
        }

        public async Task SendAsync(byte[] data)
        {
            await _client.GetStream().WriteAsync(data, 0, data.Length);
        }

        public void Disconnect()
        {
            _client?.Close();
        }

        /// <summary>
        /// Ends a retry under way and closes the line without raising Disconnected.
        /// </summary>
        public void Dispose()
        {
            _disposed.Cancel();
            Disconnect();
        }

        private void Read(TcpClient client)
        {
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    var data = new byte[count];
                    Array.Copy(buffer, data, count);
                    Events.OnDataReceived(this, data);
                }
            }
            catch (Exception)
            {
                // Disconnect closes the stream under the read.
            }

            IsConnected = false;
            client.Dispose();
            if (!_disposed.IsCancellationRequested)
            {
                Events.OnDisconnected(this);
            }
        }
    }
}
