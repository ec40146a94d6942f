/*
 * Event data carrying a message type, an index, and string, analog and digital values. The full
 * constructor defaults SValue to empty and the numbers to zero, while the parameterless one leaves
 * SValue null.
 */
using System;

namespace Visionary
{
    public class GenericEventArgs : EventArgs
    {
        public GenericEventArgs()
        {
        }

        public GenericEventArgs(ushort msgType, ushort index, string sValue = "", ushort aValue = 0, ushort dValue = 0)
        {
            MsgType = msgType;
            Index = index;
            SValue = sValue;
            AValue = aValue;
            DValue = dValue;
        }

        public ushort AValue { get; set; }

        public ushort DValue { get; set; }

        public ushort Index { get; set; }

        public ushort MsgType { get; set; }

        public string SValue { get; set; }
    }
}
