/*
 * Manages a TCP connection to port 6752 on the unit that carries serial data, and validates serial
 * port settings. SerialEnable builds the client and connects. The connect, disconnect and data
 * handlers update SerialConnected and raise ReceivedSerialData or SerialClientEvents. The setting
 * methods never touch the port: each checks its value, then raises SendToHost with a SETTING=value
 * string for a subscriber to deliver. The Serial* properties behind the getters are set by a
 * derived class such as VisionDecoder from status replies.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SimpleTcp;
using Visionary;

namespace LanviRio
{
    public class SerialClient : IDisposable
    {
        public event EventHandler<string> SendToHost = delegate { };

        public event EventHandler<GenericEventArgs> ReceivedSerialData = delegate { };

        public event EventHandler<GenericEventArgs> SerialClientEvents = delegate { };

        /// <summary>
        /// A null logger is replaced by a no-op one.
        /// </summary>
        public SerialClient(string ipaddress, ILogger<SerialClient> log)
        {
            IpAddress = ipaddress;
            Log = log ?? NullLogger<SerialClient>.Instance;
        }

        public bool SerialConnected { get; set; }

        protected bool SerialEnabled { get; set; }

        protected int SerialBaud { get; set; }

        protected int SerialBits { get; set; }

        protected string SerialParity { get; set; }

        protected int SerialStopBits { get; set; }

        private ILogger<SerialClient> Log { get; }

        private SimpleTcpClient SerialTcpClient { get; set; }

        protected string IpAddress { get; set; }

        private bool Connecting { get; set; }

        private bool Disconnecting { get; set; }

        public async Task SerialEnable()
        {
            // Each call builds a new client and reattaches handlers; the previous client is
            // disposed first, which ends any retry still under way.
            SerialTcpClient?.Dispose();
            SerialTcpClient = new SimpleTcpClient($"{IpAddress}:6752");
            SerialTcpClient.Events.Connected += EventsOnConnected;
            SerialTcpClient.Events.Disconnected += EventsOnDisconnected;
            SerialTcpClient.Events.DataReceived += EventsOnDataReceived;
            // ConnectWithRetries blocks, so it runs on a pool thread; awaiting this method waits
            // until that call returns.
            await Task.Run(() => { SerialTcpClient.ConnectWithRetries(600000); });
        }

        /// <summary>
        /// Needs the client created by SerialEnable; before that SerialTcpClient is null and this
        /// throws.
        /// </summary>
        public async Task SerialConnect()
        {
            if (SerialConnected)
            {
                return;
            }

            await Task.Run(() => { SerialTcpClient.ConnectWithRetries(600000); });
        }

        /// <summary>
        /// Also needs a client from SerialEnable. The SERIAL.ENABLED=FALSE string is raised before
        /// the TCP link is closed.
        /// </summary>
        public void SerialDisable()
        {
            SendToHost(this, "SERIAL.ENABLED=FALSE");
            // Set before Disconnect so the disconnect handler does not reconnect automatically;
            // the next connection clears it.
            Disconnecting = true;
            SerialTcpClient.Disconnect();
        }

        /// <summary>
        /// Accepts only the ten listed rates; any other value is logged and throws before anything
        /// is raised.
        /// </summary>
        public void SerialSetBaudRate(int rate)
        {
            switch (rate)
            {
                case 300:
                case 600:
                case 1200:
                case 2400:
                case 4800:
                case 9600:
                case 19200:
                case 38400:
                case 57600:
                case 115200:
                    SendToHost(this, $"SERIAL.BAUDRATE={rate}");
                    break;
                default:
                    Log.LogError(@"Unable to set serial baud rate, invalid rate value {Rate}", rate);
                    throw new Exception("Invalid Baud Rate");
            }
        }

        public void SerialSetDataBits(int bits)
        {
            if(bits != 5 && bits != 6 && bits != 7 && bits !=8)
            {
                Log.LogError(@"Unable to set serial data bits, invalid bits value {Bits}", bits);
                throw new Exception("Invalid Data Bits");
            }

            SendToHost(this, $"SERIAL.DATABITS={bits}");
        }

        /// <summary>
        /// Case-sensitive: only lowercase n, o or e pass, so N is rejected.
        /// </summary>
        public  void SerialSetParity(string value)
        {
            if (value != "n" && value != "o" && value != "e")
            {
                Log.LogError(@"Unable to set serial parity, invalid parity value {Value}", value);
                throw new Exception("Invalid Parity");
            }

            SendToHost(this, "SERIAL.PARITY=" + value);

        }

        public async Task SerialSendDataConsole(string incomingData)
        {
            await SerialSend(incomingData);
        }

        /// <summary>
        /// When disconnected, the data is dropped: a reconnect starts and the method throws at once,
        /// without waiting for it, so callers must resend.
        /// </summary>
        public async Task SerialSend(string data)
        {
            Log.LogDebug("SendingSerialData:{Data}", data);
            if (!SerialTcpClient.IsConnected)
            {
                Log.LogError("Attempting Send Data, Client Not Connected {Data}", data);
                SerialConnected = false;
                _ = SerialEnable();
                throw new Exception("Serial Not Connected, attempting reconnect.");
            }

            // ASCII encoding turns characters outside ASCII into ?, and CRLF is appended, so PWR
            // goes out as five bytes ending 0x0D 0x0A.
            await SerialTcpClient.SendAsync(Encoding.ASCII.GetBytes(data + "\r\n"));
        }

        public void SerialSetStopBits(int value)
        {
            if (value != 1 && value != 2)
            {
                Log.LogError(@"Unable to set serial stop bits, invalid bit value {Value}", value);
                throw new Exception("Invalid Stop Bits");
            }

            SendToHost(this, $"SERIAL.STOPBITS={value}");
        }

        /// <summary>
        /// Cached values, not a live read: they stay false, 0 or null until a status reply has been
        /// parsed.
        /// </summary>
        public bool SerialGetStatus()
        {
            return SerialEnabled;
        }

        public int SerialGetBaud()
        {
            return SerialBaud;
        }

        public int SerialGetDataBits()
        {
            return SerialBits;
        }

        public string SerialGetParity()
        {
            return SerialParity;
        }

        public int SerialGetStopBits()
        {
            return SerialStopBits;
        }

        /// <summary>
        /// Each received chunk is decoded as ASCII and raised as it arrives, without splitting into
        /// lines, so one reply may span several events.
        /// </summary>
        private void EventsOnDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e?.Data == null)
            {
                return;
            }
            ReceivedSerialData(this, new GenericEventArgs(0, 0, Encoding.ASCII.GetString(e.Data, 0, e.Data.Length)));
            
        }

        /// <summary>
        /// Unless SerialDisable set Disconnecting, calls SerialEnable without awaiting it, which
        /// replaces the client and starts a new connect.
        /// </summary>
        private void EventsOnDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            SerialConnected = false;
            if (Connecting)
            {
                return;
            }
            Log.LogInformation("Serial Port Disconnected");
            if (!Disconnecting)
            {
                SerialEnable();
            }
        }

        /// <summary>
        /// Clears both flags, so a later drop reconnects again, and raises SerialClientEvents with
        /// 1 as its first argument.
        /// </summary>
        private void EventsOnConnected(object sender, ClientConnectedEventArgs e)
        {
            Connecting = false;
            Disconnecting = false;
            SerialConnected = true;
            SerialClientEvents?.Invoke(this, new GenericEventArgs( 1,0));
            Log.LogInformation("Serial Port Connected");
        }

        public virtual void Dispose()
        {
            SerialTcpClient?.Dispose();
        }
    }
}
