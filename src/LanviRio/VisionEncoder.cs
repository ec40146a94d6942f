/*
 * Controls a streaming encoder by sending text commands of the form KEY=VALUE through the
 * inherited SendData. GetStatus sends QUERY.ALL=TRUE and passes ProcessQueryResponse as the reply
 * handler, which parses the reply into the cached fields. StreamGetBitRate and StreamGetAudio only
 * read those fields, so they return null until a query reply has been processed. The setters check
 * their argument and send it, but they do not update the cache; only a later GetStatus does.
 */
using Microsoft.Extensions.Logging;
using System;

namespace LanviRio
{
    public class VisionEncoder : EndpointBase
    {
        public VisionEncoder(string ipaddress, ILogger<VisionEncoder> log) : base(ipaddress, log)
        {
            Log = log;
        }

        /// <summary>
        /// Sets neither an address nor Log in this class.
        /// </summary>
        public VisionEncoder() { }

        public string UnitName { get; set; }

        public string MultiCastAddress { get; set; }

        private string StreamAudio { get; set; }

        private string StreamMode { get; set; }

        private string StreamBitRate { get; set; }

        private int VolumeLevel { get; set; }

        public void GetStatus()
        {
            SendData("QUERY.ALL=TRUE", ProcessQueryResponse);
        }

        public void StreamStart()
        {
            SendData("STREAM.ENABLED=TRUE");
        }

        public void StreamStop()
        {
            SendData("STREAM.ENABLED=FALSE");
        }

        public void StreamSetBitRate(string rate)
        {
            // The match is exact and case-sensitive, so "100m" or "AUTO" is rejected, and the
            // exception is thrown before anything is sent.
            if (rate != "auto"
                && rate != "200M" && rate != "150M" && rate != "100M" && rate != "50M")
            {
                Log.LogError("Unable to set stream bit rate, invalid rate value {Rate}", rate);
                throw new Exception("Invalid Stream Bit Rate Parameter");
            }

            SendData($"STREAM.BITRATE={rate}");
        }

        public string StreamGetBitRate()
        {
            return StreamBitRate;
        }

        public void StreamSetAudio(string audio)
        {
            // As with the bit rate, only these four upper-case names pass, and an invalid value
            // sends nothing.
            if (audio != "HDMI"
                && audio != "DANTE" && audio != "ANALOG" && audio != "STREAM")
            {
                Log.LogError("Unable to set stream audio, invalid audio value {Audio}", audio);
                throw new Exception("Invalid Stream Audio Parameter");
            }

            SendData($"STREAM.AUDIO={audio}");
        }

        public string StreamGetAudio()
        {
            return StreamAudio;
        }

        private void ProcessQueryResponse(string data)
        {
            // The reply may be wrapped in HTML markup, and removing these tags leaves the bare
            // pair list, so "<HTML>UNIT.ID=Room1&STREAM.BITRATE=100M</HTML>" becomes
            // "UNIT.ID=Room1&STREAM.BITRATE=100M".
            data = data.Replace("<HTML>", string.Empty);
            data = data.Replace("</HTML>", string.Empty);
            data = data.Replace("<BODY>", string.Empty);
            data = data.Replace("</BODY>", string.Empty);
            data = data.Replace("<HEAD>", string.Empty);
            data = data.Replace("</HEAD>", string.Empty);
            data = data.Replace("<TITLE>", string.Empty);
            data = data.Replace("</TITLE>", string.Empty);
            // This removes "wapi" wherever it appears, including inside keys or values.
            data = data.Replace("wapi", string.Empty);

            Log.LogDebug("Query Data Received {Data}", data);
            var kvps = data.Split('&');

            foreach (var kvp in kvps)
            {
                // Only the text between the first and second '=' is used as the value, so a value
                // that itself contains '=' is cut short.
                var keyValue = kvp.Split('=');
                Log.LogDebug("Processing {Kvp}", kvp);

                // A piece without '=' ends the whole method, so any pairs after it are left
                // unprocessed.
                if (keyValue.Length < 2)
                {
                    return;
                }

                // Keys are upper-cased first, so matching ignores case, and unknown keys are
                // ignored. Convert.ToBoolean and Convert.ToInt32 throw on text they cannot parse,
                // which stops processing of the rest of the reply.
                switch (keyValue[0].ToUpper())
                {
                    case "SERIAL.ENABLED":
                        SerialEnabled = Convert.ToBoolean(keyValue[1]);
                        break;
                    case "SERIAL.BAUDRATE":
                        SerialBaud = Convert.ToInt32(keyValue[1]);
                        break;
                    case "SERIAL.DATABITS":
                        SerialBits = Convert.ToInt32(keyValue[1]);
                        break;
                    case "SERIAL.STOPBITS":
                        SerialStopBits = Convert.ToInt32(keyValue[1]);
                        break;
                    case "SERIAL.PARITY":
                        SerialParity = keyValue[1];
                        break;
                    case "STREAM.ADDRESS":
                        MultiCastAddress = keyValue[1];
                        break;
                    case "STREAM.MODE":
                        StreamMode = keyValue[1];
                        break;
                    case "STREAM.AUDIO":
                        StreamAudio = keyValue[1];
                        break;
                    case "STREAM.VOLUME":
                        VolumeLevel = Convert.ToInt32(keyValue[1]);
                        break;
                    case "STREAM.BITRATE":
                        StreamBitRate = keyValue[1];
                        break;
                    case "UNIT.ID":
                        UnitName = keyValue[1];
                        break;
                }
            }
        }
    }
}
