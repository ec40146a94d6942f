using System;
using System.Net;
using System.Net.Sockets;
using Visionary;
using Xunit;

namespace Tests
{
    public class UdpTests
    {
        [Fact]
        public void ReplyReachesCallback()
        {
            using (Units.Start("127.0.0.60", "UNIT.ID=DEC60"))
            {
                var controller = new UdpController("127.0.0.60", 8000);
                string reply = null;
                controller.SendData("QUERY.ALL=TRUE", response => reply = response);
                Assert.Contains("UNIT.ID=DEC60", reply);

                string asyncReply = null;
#pragma warning disable CS0612
                controller.SendDataAsync("QUERY.ALL=TRUE", response => asyncReply = response);
#pragma warning restore CS0612
                Assert.Contains("UNIT.ID=DEC60", asyncReply);
            }
        }

        [Fact]
        public void NoReplyRaisesUdpErrorWithCommandAndCallback()
        {
            // A bound socket that never answers, so no reply comes to the request.
            using (new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.61"), 8000)))
            {
                var controller = new UdpController("127.0.0.61", 8000);
                UdpErrorEventArgs error = null;
                controller.UdpError += (sender, e) => error = e;
                Action<string> callback = response => { };

                controller.SendData("QUERY.ALL=TRUE", callback);

                // error?.Data lets a missing event fail this assertion instead of throwing.
                Assert.Equal("QUERY.ALL=TRUE", error?.Data);
                Assert.Same(callback, error.ResponseAction);
            }

            var refused = new UdpController("127.0.0.62", 8000);
            var raised = false;
            refused.UdpError += (sender, e) => raised = true;
            refused.SendData("QUERY.ALL=TRUE", response => { });
            Assert.True(raised);
        }
    }
}
