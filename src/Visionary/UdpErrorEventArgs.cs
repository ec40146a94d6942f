using System;

namespace Visionary
{
    /// <summary>
    /// Class to indicate UDP command retry for error handling.
    /// </summary>
    public class UdpErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Lets a handler retry the failed command with the same reply callback.
        /// </summary>
        public Action<string> ResponseAction { get; set; }

        public string Data { get; set; }

        public UdpErrorEventArgs(string data, Action<string> action)
        {
            ResponseAction = action;
            Data = data;
        }
    }
}
