/*
 * Pairs a command string with the callback for its response.
 */
using System;

namespace Visionary
{
    public class ActionCmdData
    {
        public Action<string> ResponseAction { get; set; }

        public string Cmd { get; set; }
    }
}
