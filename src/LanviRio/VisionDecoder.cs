/*
 * Drives a video decoder unit through the inherited HTTP command queue: stream routing, video
 * output on and off, CEC pass-through and video-wall layout. GetStatus queues QUERY.ALL with
 * ProcessQueryResponse as its callback. That callback parses the key=value reply into cached
 * fields and raises StreamHostChanged for some of them. The cached fields feed later commands:
 * VideoStatus decides whether a route also switches video output back on, and VwActive is sent
 * with every route. Queued commands run in order, one at a time, so a status query queued after a
 * command reads the state that follows it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Visionary;

namespace LanviRio
{
    public class VisionDecoder : EndpointBase
    {
        public event EventHandler<GenericEventArgs> StreamHostChanged = delegate { };

        private string StreamHost { get; set; }

        private string StreamAudio { get; set; }

        private string StreamMode { get; set; }
        private string StreamBitRate { get; set; }

        private int VolumeLevel { get; set; }

        private bool VwActive { get; set; }

        private int VwColumn { get; set; }

        private int VwRow { get; set; }

        private int VwMaxColumn { get; set; }

        private int VwMaxRow { get; set; }

        private bool VwConfigured { get; set; }
        private string VideoStatus { get; set; }

        /// <summary>
        /// Skips Configure and Connect; Configure must be called with an address before Connect,
        /// which needs the UDP client Configure creates.
        /// </summary>
        public VisionDecoder () {}

        public VisionDecoder(string ipaddress, ILogger<VisionDecoder> log) : base(ipaddress, log)
        {
            Log = log;
            // Opens the UDP controller created by the base constructor's Configure call.
            Connect();

        }

        public void GetStatus()
        {
            SendData("QUERY.ALL=TRUE", ProcessQueryResponse);
        }

        public void GetStatus(Action<string> responseAction)
        {
            SendData("QUERY.ALL=TRUE", responseAction);
        }

        public int GetVolume()
        {
            return VolumeLevel;
        }

        /// <summary>
        /// VIDEO.OUTPUT=NORMAL is put first when no status has been read yet or the last reported
        /// output contains OFF, so routing also restores video. Example with no status and VwActive
        /// false:
        /// VIDEO.OUTPUT=NORMAL&amp;STREAM.HOST=h&amp;STREAM.ADDRESS=m&amp;VW.ACTIVE=FALSE&amp;STREAM.CONNECT=TRUE,
        /// then a status query.
        /// </summary>
        public void StreamSetRoute(string ipaddress, string multicast)
        {
            var data = new List<string>();
            if (string.IsNullOrEmpty(VideoStatus))
            {
                data.Add("VIDEO.OUTPUT=NORMAL");
            }
            else if (VideoStatus.Contains("OFF"))
            {
                data.Add("VIDEO.OUTPUT=NORMAL");
            }

            data.Add("STREAM.HOST=" + ipaddress);
            data.Add("STREAM.ADDRESS=" + multicast);
            data.Add("VW.ACTIVE=" + VwActive.ToString().ToUpper());
            data.Add("STREAM.CONNECT=TRUE");
            SendData(data);
            GetStatus();
        }

        /// <summary>
        /// Same as the two-argument form but without STREAM.ADDRESS. After queuing one status query
        /// it blocks the calling thread for five seconds, then queues a second.
        /// </summary>
        public void StreamSetRoute(string ipaddress)
        {
       
            var data = new List<string>();
            if (string.IsNullOrEmpty(VideoStatus))
            {
                data.Add("VIDEO.OUTPUT=NORMAL");
            }
            else if (VideoStatus.Contains("OFF"))
            {
                data.Add("VIDEO.OUTPUT=NORMAL");
            }

            data.Add("STREAM.HOST=" + ipaddress);
            data.Add("VW.ACTIVE=" + VwActive.ToString().ToUpper());
            data.Add("STREAM.CONNECT=TRUE");
            SendData(data);
            GetStatus();
            Thread.Sleep(TimeSpan.FromSeconds(5));
            GetStatus();
        }


        public void StreamSetRouteIp(string ipaddress)
        {
            StreamSetRoute(ipaddress);
        }

        /// <summary>
        /// Host and multicast address come from the encoder object; this form also blocks five
        /// seconds between its two status queries.
        /// </summary>
        public void StreamSetRoute(VisionEncoder encoder)
        {
       
            var data = new List<string>();
            if (string.IsNullOrEmpty(VideoStatus))
            {
                data.Add("VIDEO.OUTPUT=NORMAL");
            }
            else if (VideoStatus.Contains("OFF"))
            {
                data.Add("VIDEO.OUTPUT=NORMAL");
            }
            data.Add("STREAM.HOST=" + encoder.GetIpaddress());
            data.Add("STREAM.ADDRESS=" + encoder.MultiCastAddress);
            data.Add("VW.ACTIVE=" + VwActive.ToString().ToUpper());
            data.Add("STREAM.CONNECT=TRUE");
            SendData(data);
            GetStatus();
            Thread.Sleep(TimeSpan.FromSeconds(5));
            GetStatus();
        }


        public string StreamGetRouteHost()
        {
            return StreamHost;
        }

        /// <summary>
        /// Unlike VideoOff, also queues a status query, so VideoStatus reads OFF once the reply is
        /// parsed and the next route turns output back on.
        /// </summary>
        public void TurnOffVideo()
        {
            var data = new List<string>();
            data.Add("VIDEO.OUTPUT=OFF");
            SendData(data);
            GetStatus();
        }

        public void SendCecCommandRaw(string command)
        {
            SendData("VIDEO.SEND_CEC_GENERIC=" + command);
        }

        /// <summary>
        /// Each character's code is written as two uppercase hex digits followed by a space, and
        /// these are joined with colons; codes above 0xFF give more digits.
        /// </summary>
        public void SendCecCommand(string command)
        {
            var data = new List<string>();
            foreach (var s in command)
            {
                data.Add(string.Format("{0:X2} ", (int)s));
            }

            var cmd = "VIDEO.SEND_CEC_GENERIC=" + string.Join(":", data.ToArray());
            SendData(cmd);

        }

        /// <summary>
        /// The bytes are read as ASCII hex text and decoded pair by pair by ConvertHex, so bytes
        /// spelling 4142 send AB; odd-length or non-hex input sends an empty value.
        /// </summary>
        public void SendCecCommand(byte[] command)
        {
            SendData($"VIDEO.SEND_CEC_GENERIC={ConvertHex(Encoding.ASCII.GetString(command, 0, command.Length))}");
        }

        /// <summary>
        /// Stored only; it takes effect in the VW.ACTIVE item of the next route.
        /// </summary>
        public void VideoWallActive(bool state)
        {
            VwActive = state;
        }

        /// <summary>
        /// Only stores the layout; VideoWallSetup is what sends it.
        /// </summary>
        public void VideoWallConfigure(int maxRow, int maxColumn, int row, int column)
        {
            VwActive = true;
            // All zeros clears the wall: it stays inactive and unconfigured.
            if (maxRow == 0 && maxColumn == 0 && row == 0 && column == 0)
            {
                VwConfigured = false;
                VwActive = false;
            }
            VwMaxColumn = maxColumn;
            VwMaxRow = maxRow;
            VwRow = row;
            VwColumn = column;
        }


        /// <summary>
        /// Always sends VW.ACTIVE=TRUE, whatever VwActive holds. It marks the wall configured once
        /// the command is queued, not when the unit replies.
        /// </summary>
        public void VideoWallSetup()
        {
            var data = new List<string>
            {
                $"VW.MAX_ROWS={VwMaxRow}",
                $"VW.MAX_COLUMNS={VwMaxColumn}",
                $"VW.ROWS={VwRow}",
                $"VW.COLUMN={VwColumn}",
                "VW.ACTIVE=TRUE"
            };
            SendData(data);
            VwConfigured = true;
        }

        public void VideoOn()
        {
            SendData("VIDEO.OUTPUT=NORMAL");
        }

        public void VideoOff()
        {
            SendData("VIDEO.OUTPUT=OFF");
        }

        public void Poll()
        {
            GetStatus();
        }

        /// <summary>
        /// Strips the HTML wrapper tags and every occurrence of wapi, then splits on &amp; into
        /// pairs and on = within each pair. Keys are matched upper-cased and values used as given,
        /// and text after a second = is ignored. The first segment without = ends parsing, so later
        /// pairs are skipped. A value that fails to convert throws into GetHttpResponse's catch,
        /// which raises CommunicationError. Example: STREAM.HOST=h&amp;VIDEO.OUTPUT=OFF stores both
        /// values and raises StreamHostChanged twice, with first arguments 0 and 1.
        /// </summary>
        private void ProcessQueryResponse(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }
            data = data.Replace("<HTML>", string.Empty);
            data = data.Replace("</HTML>", string.Empty);
            data = data.Replace("<BODY>", string.Empty);
            data = data.Replace("</BODY>", string.Empty);
            data = data.Replace("<HEAD>", string.Empty);
            data = data.Replace("</HEAD>", string.Empty);
            data = data.Replace("<TITLE>", string.Empty);
            data = data.Replace("</TITLE>", string.Empty);
            data = data.Replace("wapi", string.Empty);
            Log.LogDebug("Query Data Received {Data}", data);
            foreach (var kvp in data.Split('&'))
            {
                var parsed = kvp.Split('=');
                Log.LogDebug("Processing {Kvp}", kvp);

                if (parsed.Length < 2)
                {
                    return;
                }
                // The first GenericEventArgs argument tells listeners which value changed: 0
                // stream host, 1 video output, 11 Bluetooth button enabled, 12 Bluetooth name, 13
                // Bluetooth enabled.
                switch (parsed[0].ToUpper())
                {
                    case "BT.ENABLED":
                        // Convert.ToBoolean accepts true or false in any letter case, and the
                        // result is passed on as 0 or 1.
                        StreamHostChanged(this, new GenericEventArgs(13, 0, string.Empty, 0, Convert.ToUInt16(Convert.ToBoolean(parsed[1]))));
                        break;
                    case "BT.BUTTON_ENABLED":
                        StreamHostChanged(this, new GenericEventArgs(11, 0, string.Empty, 0, Convert.ToUInt16(Convert.ToBoolean(parsed[1]))));
                        break;
                    case "BT.NAME":
                        StreamHostChanged(this, new GenericEventArgs(12, 0, parsed[1]));
                        break;
                    // Serial settings land in the SerialClient properties its getters return.
                    case "SERIAL.ENABLED":
                        SerialEnabled = Convert.ToBoolean(parsed[1]);
                        break;
                    case "SERIAL.BAUDRATE":
                        SerialBaud = Convert.ToInt32(parsed[1]);
                        break;
                    case "SERIAL.DATABITS":
                        SerialBits = Convert.ToInt32(parsed[1]);
                        break;
                    case "SERIAL.STOPBITS":
                        SerialStopBits = Convert.ToInt32(parsed[1]);
                        break;
                    case "SERIAL.PARITY":
                        SerialParity = parsed[1];
                        break;
                    case "STREAM.HOST": 
                        StreamHost = parsed[1];
                        StreamHostChanged(this, new GenericEventArgs( 0,0, StreamHost));
                        break;
                    case "STREAM.MODE":
                        StreamMode = parsed[1];
                        break;
                    case "STREAM.AUDIO":
                        StreamAudio = parsed[1];
                        break;
                    case "STREAM.VOLUME":
                        VolumeLevel = Convert.ToInt32(parsed[1]);
                        break;
                    case "STREAM.BITRATE":
                        StreamBitRate = parsed[1];
                        break;
                    case "UNIT.MODEL":
                        break;
                    case "VIDEO.OUTPUT":
                        VideoStatus = parsed[1];
                        StreamHostChanged(this, new GenericEventArgs(1, 0, VideoStatus));
                        break;
                    // Set once both maxima are positive, whichever of the two arrives second; no
                    // reply ever clears it.
                    case "VW.MAX_ROWS":
                        VwMaxRow =  Convert.ToInt32(parsed[1]);
                        if (VwMaxRow > 0 && VwMaxColumn > 0)
                        {
                            VwConfigured = true;
                        }

                        break;
                    case "VW.MAX_COLUMNS":
                        VwMaxColumn = Convert.ToInt32(parsed[1]);
                        if (VwMaxRow > 0 && VwMaxColumn > 0)
                        {
                            VwConfigured = true;
                        }
                        break;
                    case "VW.ROW":
                        VwRow = Convert.ToInt32(parsed[1]);
                        break;
                    case "VW.COLUMN":
                        VwColumn = Convert.ToInt32(parsed[1]);
                        break;
                    case "VW.ENABLED":
                        VwActive = Convert.ToBoolean(parsed[1]);
                        break;
                }
                
            }           
        }
    }
}
