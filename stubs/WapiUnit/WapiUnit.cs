// Stand-in for an encoder or decoder unit, which is a device: it keeps its settings as KEY=VALUE
// pairs, answers WAPI commands over HTTP (port 80, Basic auth) and UDP (port 8000), and sends back
// every byte it gets on the serial bridge (TCP port 6752), as a loopback plug on its serial port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public class WapiUnit : IDisposable
    {
        private static readonly string[] Framing = { "CMD=START", "CMD=END", "UNIT.ID=ALL" };

        private readonly string _address;

        private readonly string _authorization;

        private readonly List<TcpClient> _serialClients = new List<TcpClient>();

        private HttpListener _http;

        private TcpListener _serial;

        private UdpClient _udp;

        public WapiUnit(string address, string username, string password, params string[] settings)
        {
            _address = address;
            _authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
            foreach (var setting in settings)
            {
                var pair = setting.Split('=', 2);
                Settings[pair[0]] = pair[1];
            }
        }

        public ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();

        public void Start()
        {
            _http = new HttpListener();
            _http.Prefixes.Add($"http://{_address}:80/");
            _http.Start();
            _serial = new TcpListener(IPAddress.Parse(_address), 6752);
            _serial.Start();
            _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(_address), 8000));
            Task.Run(ServeHttp);
            Task.Run(ServeSerial);
            Task.Run(ServeUdp);
        }

        public void Dispose()
        {
            _http?.Close();
            _serial?.Stop();
            _udp?.Dispose();
            lock (_serialClients)
            {
                _serialClients.ForEach(client => client.Close());
                _serialClients.Clear();
            }
        }

        /// <summary>
        /// Applies one command, "CMD=START&amp;UNIT.ID=ALL&amp;KEY=VALUE...&amp;CMD=END", and returns the
        /// reply page: the settings for a QUERY.xxx=TRUE, else the pairs applied. A pair with no
        /// value refuses the whole command with WAPI=ERROR.
        /// </summary>
        public string Handle(string command)
        {
            Console.WriteLine(command);
            var pairs = command.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(WebUtility.UrlDecode).Where(pair => !Framing.Contains(pair)).ToList();
            if (pairs.Any(pair => pair.Split('=', 2).Length < 2 || pair.EndsWith('=')))
            {
                return Reply(pairs.Append("WAPI=ERROR"));
            }

            foreach (var pair in pairs.Select(pair => pair.Split('=', 2)))
            {
                Settings[pair[0]] = pair[1];
            }

            var query = pairs.Any(pair => pair.StartsWith("QUERY.") && pair.EndsWith("=TRUE"));
            return Reply(query ? Settings.Select(setting => $"{setting.Key}={setting.Value}") : pairs);
        }

        private static string Reply(IEnumerable<string> pairs)
        {
            return "<HTML><HEAD><TITLE>wapi</TITLE></HEAD><BODY>" + string.Join("&", pairs) + "</BODY></HTML>";
        }

        private async Task ServeHttp()
        {
            while (_http.IsListening)
            {
                var context = await _http.GetContextAsync();
                using (var response = context.Response)
                {
                    if (context.Request.Headers["Authorization"] != _authorization)
                    {
                        response.StatusCode = 401;
                        continue;
                    }

                    var reply = Encoding.ASCII.GetBytes(Handle(context.Request.Url.Query));
                    await response.OutputStream.WriteAsync(reply);
                }
            }
        }

        private async Task ServeUdp()
        {
            while (true)
            {
                var datagram = await _udp.ReceiveAsync();
                var reply = Encoding.ASCII.GetBytes(Handle(Encoding.ASCII.GetString(datagram.Buffer)));
                await _udp.SendAsync(reply, reply.Length, datagram.RemoteEndPoint);
            }
        }

        private async Task ServeSerial()
        {
            while (true)
            {
                var client = await _serial.AcceptTcpClientAsync();
                lock (_serialClients)
                {
                    _serialClients.Add(client);
                }

                _ = Task.Run(() => client.GetStream().CopyToAsync(client.GetStream()));
            }
        }
    }
}
