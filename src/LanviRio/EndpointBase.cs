/*
 * Sends control commands to a networked unit as HTTP GET requests to its wapi.cgi endpoint, one
 * request at a time. Each command method, and each serial setting raised through the base class's
 * SendToHost event, goes through SendData. SendData wraps the command in
 * CMD=START&UNIT.ID=ALL&...&CMD=END, builds the URL with CreateUrl and queues it. A 100 ms timer
 * started by Configure drains the queue in CheckCmdQueue, and GetHttpResponse sends each request
 * with Basic credentials and passes the reply body to the command's callback. The SendingCommand
 * flag is set when a command is dequeued and cleared when its request ends, so only one request is
 * in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Visionary;
using Timer = System.Timers.Timer;

namespace LanviRio
{
    /// <summary>
    /// Configure must run with a non-empty address before commands go out; until then IpAddress is
    /// empty and the queue timer is not started, so queued commands just wait.
    /// </summary>
    public class EndpointBase : SerialClient
    {
        /// <summary>
        /// Passes an empty address to the base so that the Configure call below, which returns
        /// early once IpAddress is set, does the real setup.
        /// </summary>
        public EndpointBase(string ipaddress, ILogger<EndpointBase> log) : base(string.Empty, log)
        {
            SendCmdQueue = new Queue<ActionCmdData>();
            Log = log;
            Configure(ipaddress);
        }


        /// <summary>
        /// On a UDP error, the event's data is wrapped like any other command and queued for HTTP
        /// with the same callback.
        /// </summary>
        private void ClientOnUdpError(object sender, UdpErrorEventArgs e)
        {
            Log.LogError("UDP Timed out, Switching to WebRequest");
            SendData(e.Data, e.ResponseAction);
        }

        /// <summary>
        /// Raised with zero and empty arguments when an HTTP request throws, including on a
        /// non-success status; no detail of the failure is carried.
        /// </summary>
        public event EventHandler<GenericEventArgs> CommunicationError = delegate { };

        /// <summary>
        /// Parameterless form leaves IpAddress empty, so Configure can set it later; the timer, HTTP
        /// client and UDP client are created there.
        /// </summary>
        public EndpointBase() : base(string.Empty, null)
        {
            SendCmdQueue = new Queue<ActionCmdData>();

        }
        protected ILogger<EndpointBase> Log { get; set; } = NullLogger<EndpointBase>.Instance;

        /// <summary>
        /// These defaults feed both the Basic Authorization header and the user-info part of each
        /// URL built by CreateUrl.
        /// </summary>
        public string Username { get; set; } = VisionCore.Username;

        public string Password { get; set; } = VisionCore.Password;

        private UdpController Client { get; set; }

        /// <summary>
        /// Static, so it is created by the first Configure call in the process and shared by all
        /// instances, with its 10-second timeout and Accept header.
        /// </summary>
        private static HttpClient WebClient { get; set; }

        /// <summary>
        /// FIFO of pending commands, enqueued and dequeued only under SendCmdQueueLock.
        /// </summary>
        private Queue<ActionCmdData> SendCmdQueue { get; set; }

        private object SendCmdQueueLock { get; } = new object();

        private Timer CommandQueueTimer { get; set; }
        /// <summary>
        /// True from the moment a command is dequeued until GetHttpResponse's finally block runs;
        /// ticks that see it set return without dequeuing.
        /// </summary>
        private bool SendingCommand { get; set; }

        protected const string CmdStart = "CMD=START";
        protected const string CmdEnd = "CMD=END";

        public string GetIpaddress()
        {
            return IpAddress;
        }

        /// <summary>
        /// Runs its setup once per instance: after IpAddress is set, any further call returns
        /// without change.
        /// </summary>
        public void Configure(string ipaddress)
        {
            if (!string.IsNullOrEmpty(IpAddress))
            {
                return;
            }

            if (WebClient == null)
            {
                WebClient = new HttpClient();
                WebClient.Timeout = TimeSpan.FromSeconds(10);
                WebClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));
            }

            SendToHost += OnSendToHost;

            // The UDP controller targets the same address on port 8000; its errors fall back to
            // the HTTP queue through ClientOnUdpError.
            Client = new UdpController(ipaddress, 8000);
            Client.UdpError += ClientOnUdpError;
            IpAddress = ipaddress;
            if (CommandQueueTimer == null)
            {
                // AutoReset keeps it firing every 100 ms on pool threads, and each tick starts at
                // most one command, so the queue drains at up to about ten commands a second.
                CommandQueueTimer = new Timer(TimeSpan.FromMilliseconds(100).TotalMilliseconds) { AutoReset = true };
                CommandQueueTimer.Elapsed += CheckCmdQueue;
            }

            CommandQueueTimer.Start();
        }

        /// <summary>
        /// A timer handler, hence async void, so exceptions are caught here. Example: with three
        /// commands queued, one tick dequeues the first and sets SendingCommand; ticks during that
        /// request return early, and the first tick after it completes takes the second.
        /// </summary>
        public async void CheckCmdQueue(object sender, ElapsedEventArgs ea)
        {
            try
            {
                ActionCmdData cmd;
                // Enqueues from callers and dequeues on timer threads share one lock, and
                // SendingCommand is set under it, so two ticks never send at once.
                lock (SendCmdQueueLock)
                {
                    if (SendingCommand)
                    {
                        return;
                    }

                    if (SendCmdQueue == null)
                    {
                        SendCmdQueue = new Queue<ActionCmdData>();
                    }

                    if (SendCmdQueue.Count <= 0)
                    {
                        return;
                    }

                    cmd = SendCmdQueue.Dequeue();
                    while (SendingCommand)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(300));
                    }

                    SendingCommand = true;
                }

                // Awaited outside the lock so callers can keep queuing while the request runs.
                await GetHttpResponse(cmd.ResponseAction, cmd.Cmd);
            }
            catch (Exception e)
            {
                Log.LogError(e, "Error with Task from Check Command Queue");
            }
        }

        /// <summary>
        /// Only queues; the request is made later by a timer tick, and the callback, if any, runs
        /// after that request completes.
        /// </summary>
        private void EnqueueCommand(Action<string> responseAction, string cmd)
        {
            try
            {

                lock (SendCmdQueueLock)
                {
                    SendCmdQueue.Enqueue(new ActionCmdData() { ResponseAction = responseAction, Cmd = cmd });
                }
            }
            catch (Exception e)
            {
                Log.LogError("Unable to get Response " + RedactUrl(cmd), e);
            }
        }

        private void GetWebResponse(Action<string> responseAction, string url)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.AllowWriteStreamBuffering = false;
            webRequest.Timeout = 5000;
            var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Username}:{Password}"));
            webRequest.Headers.Add("Authorization", "Basic " + credentials);

            try
            {

                using (var response = (HttpWebResponse)webRequest.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var sr = new StreamReader(stream))
                {
                    var datarx = sr.ReadToEnd();
                    if (responseAction == null)
                    {
                        return;
                    }

                    sr.Close();
                    stream.Close();
                    response.Close();
                    responseAction(datarx);
                    
                }
            }
            catch (Exception e)
            {
                CommunicationError(this, new GenericEventArgs(0, 0, string.Empty, 0, 0));
                Log.LogError(e, "Unable to send data for {IpAddress}, {Url}", IpAddress, RedactUrl(url));
            }

        }

        /// <summary>
        /// Sends one GET with a Basic Authorization header of Username:Password, ASCII-encoded then
        /// Base64. A non-success status throws into the catch, which raises CommunicationError. A
        /// body containing &amp;WAPI=ERROR is logged and the callback is skipped. An exception
        /// thrown by the callback also lands in the catch.
        /// </summary>
        private async Task GetHttpResponse(Action<string> responseAction, string url)
        {

            try
            {
                SendingCommand = true;
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Username}:{Password}"));
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    var response = await WebClient.SendAsync(requestMessage);
                    response.EnsureSuccessStatusCode();
                    Log.LogDebug("Response {@Response}", response.Content.ReadAsStringAsync());
                    if (response.Content.ReadAsStringAsync().Result.Contains("&WAPI=ERROR"))
                    {
                        Log.LogError("Unable to complete command {Url} api error", RedactUrl(url));
                        return;
                    }

                    var res = await response.Content.ReadAsStringAsync();
                    responseAction?.Invoke(res);
                   
                }
            }
            catch (Exception e)
            {
                CommunicationError(this, new GenericEventArgs(0, 0, string.Empty, 0, 0));
                Log.LogError(e, "Unable to send data for {IpAddress}, {Url}", IpAddress, RedactUrl(url));
            }
            finally
            {
                // Cleared on every outcome, errors included, so the next tick can dequeue the
                // following command.
                SendingCommand = false;
            }
        }

        private void OnSendToHost(object sender, string e)
        {
            SendData(e);
        }

        public void Connect()
        {
            Client.Connect();
        }

        public void AudioVolume(int value)
        {
            SendData($"AUDIO.VOLUME={value}");
        }

        public void AudioMute(bool value)
        {
            SendData($"AUDIO.MUTE={value}");
        }

        public void AudioDacMute(bool value)
        {
            SendData($"AUDIO.DAC_MUTE={value}");
        }

        public void AudioDacMux(bool value)
        {
            SendData($"AUDIO.DAC_MUX={value}");
        }

        /// <summary>
        /// Any non-zero value counts as true: 0 sends FALSE, while 1 or 5 send TRUE.
        /// </summary>
        public void BtPairButtonStateUshort(ushort state)
        {
            BtPairButtonState(Convert.ToBoolean(state));
        }
        public void BtPairButtonState(bool state)
        {
            //true = button enabled. false = button locked

            var enabled = state.ToString().ToUpper();
            SendData("BT.BUTTON_ENABLED=" + enabled);
        }

        public void BtDisconnectClients()
        {
            SendData("BT.DISCONNECT=TRUE");
        }

        public void BtForget()
        {
            SendData("BT.FORGET=TRUE");
        }

        public void BtLedMode(string state)
        {
            // Case-insensitive checks, so a value such as "on" passes and is sent as given.
            if (state.ToUpper() != "AUTO" && state.ToUpper() != "OFF" &&
                state.ToUpper() != "ON")
            {
                throw new Exception("Invalid Bluetooth LED State valid options AUTO, ON, OFF");
            }

            SendData("BT.LED_MODE=" + state);

        }

        /// <summary>
        /// Uri.EscapeDataString percent-encodes the name so spaces or &amp; cannot split the query;
        /// a name of Room A is sent as Room%20A.
        /// </summary>
        public void BtName(string name)
        {
           SendData("BT.NAME="+Uri.EscapeDataString(name));
        }

        public void BtPairUshort(ushort state)
        {
           BtPair(Convert.ToBoolean(state));
        }

        public void BtPair(bool state)
        {
            var position = state.ToString().ToUpper();
            SendData("BT.PAIR=" + position);
        }

        /// <summary>
        /// Rejects values over 100, then scales with AnalogScaler between the 0..15 and 0..100
        /// ranges; BtSetVolumeDirect throws if the scaled value exceeds 15.
        /// </summary>
        public void BtSetVolumePercent(uint level)
        {
            if (level > 100)
            {
                throw new Exception("Invalid level, valid range is 0-100");
            }

            var scaler = new AnalogScaler(0, 15, 0, 100);
            var levelScaled = scaler.GetScale((int)level);
            BtSetVolumeDirect((uint)levelScaled);
        }

        public void BtSetVolumeUshort(uint level)
        {
            if (level > 65535)
            {
                throw new Exception("Invalid level, valid range is 0-65535");
            }

            var scaler = new AnalogScaler(0, 15, 0, 65535);
            var levelScaled = scaler.GetScale((int)level);
            BtSetVolumeDirect((uint)levelScaled);
        }

        /// <summary>
        /// Every Bt volume call ends here, so the unit only ever receives a level from 0 to 15.
        /// </summary>
        public void BtSetVolumeDirect(uint level)
        {
            if (level > 15)
            {
                throw new Exception("Invalid level, valid range is 0-15");
            }

            SendData($"BT.SET_LEVEL={level}");
        }

        public void BTOn()
        {
            SendData("BT.ON=TRUE");
        }

        public void BtOff()
        {
            SendData("BT.OFF=TRUE");
        }

        public void BtGetStatus()
        {
            SendData("QUERY.BT_STATUS=TRUE");
        }

        /// <summary>
        /// Example: AudioVolume(20) queues
        /// CMD=START&amp;UNIT.ID=ALL&amp;AUDIO.VOLUME=20&amp;CMD=END appended to the wapi.cgi URL,
        /// with no response callback.
        /// </summary>
        protected void SendData(string data)
        {

            var cmd = CmdStart + "&UNIT.ID=ALL&" + data + "&" + CmdEnd;
            EnqueueCommand(null, CreateUrl(cmd));
        }

        /// <summary>
        /// The list forms join their items with &amp;, so several settings travel in one request
        /// and take one place in the queue.
        /// </summary>
        protected void SendData(List<string> data)
        {

            var cmd = string.Join("&", data.ToArray());
            var url = CmdStart + "&UNIT.ID=ALL&" + cmd + "&" + CmdEnd;
            EnqueueCommand(null, CreateUrl(url));
        }

        protected void SendData(List<string> data, Action<string> responseAction)
        {

            var cmd = string.Join("&", data.ToArray());
            var url = CmdStart + "&UNIT.ID=ALL&" + cmd + "&" + CmdEnd;
            EnqueueCommand(responseAction, CreateUrl(url));
        }
        protected void SendData(string data, Action<string> responseAction)
        {
            var url = CmdStart + "&UNIT.ID=ALL&" + data + "&" + CmdEnd;
            EnqueueCommand(responseAction, CreateUrl(url));
        }


        public void SaveConfig()
        {
            SendData("UNIT.SAVE=TRUE");
        }

        public void Reboot()
        {
            SendData("UNIT.REBOOT=TRUE");
        }

        /// <summary>
        /// Both are queued in order and requests run one at a time, so the save request finishes
        /// before the reboot request starts.
        /// </summary>
        public void SaveReboot()
        {
            SaveConfig();
            Reboot();
        }

        /// <summary>
        /// Reads the input as pairs of hex digits and appends the character each pair encodes, so
        /// 4142 gives AB. An odd length or a non-hex pair throws inside the loop; the catch writes
        /// the message to the console and returns an empty string. Empty input also returns empty.
        /// </summary>
        protected string ConvertHex(String hexString)
        {
            try
            {
                var ascii = string.Empty;
                for (var i = 0; i < hexString.Length; i += 2)
                {
                    var hs = hexString.Substring(i, 2);
                    var decval = Convert.ToUInt32(hs, 16);
                    var character = Convert.ToChar(decval);
                    ascii += character;

                }

                return ascii;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// The credentials sit in the URL's user-info part as well as in the header, which is why
        /// URLs go through RedactUrl before logging.
        /// </summary>
        private string CreateUrl(string cmd)
        {
            var fullcmd = "http://" + Username + ":" + Password + "@" + IpAddress + "/cgi-bin/wapi.cgi?" + cmd;
            return fullcmd;
        }

        /// <summary>
        /// Replaces :Password@ with :****@; with no password set, or an empty URL, the input is
        /// returned unchanged.
        /// </summary>
        private string RedactUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(Password))
            {
                return url;
            }

            return url.Replace(":" + Password + "@", ":****@");
        }
    }

}
