using System.Collections.Concurrent;
using Xunit;

namespace Tests
{
    public class DecoderTests
    {
        [Fact]
        public void RouteToEncoderReachesUnitAndRaisesNewHost()
        {
            using (var encoderUnit = Units.Start("127.0.0.20", "STREAM.ADDRESS=239.1.1.20"))
            using (var decoderUnit = Units.Start("127.0.0.21"))
            using (var encoder = Units.Encoder("127.0.0.20"))
            using (var decoder = Units.Decoder("127.0.0.21"))
            {
                var hosts = new ConcurrentQueue<string>();
                decoder.StreamHostChanged += (sender, e) =>
                {
                    if (e.MsgType == 0)
                    {
                        hosts.Enqueue(e.SValue);
                    }
                };
                encoder.GetStatus();
                // The route is expected to pass the encoder's multicast address on to the decoder
                // unit, so the test first waits for the status reply to fill it in.
                Assert.True(Units.Eventually(() => encoder.MultiCastAddress == "239.1.1.20"));

                decoder.StreamSetRoute(encoder);

                Assert.True(decoderUnit.Has("STREAM.HOST", "127.0.0.20"));
                Assert.True(decoderUnit.Has("STREAM.ADDRESS", "239.1.1.20"));
                Assert.Contains("127.0.0.20", hosts);
                Assert.Equal("127.0.0.20", decoder.StreamGetRouteHost());
            }
        }

        [Fact]
        public void VideoWallSetupReachesUnitAndAllZerosClearsIt()
        {
            using (var unit = Units.Start("127.0.0.22"))
            using (var decoder = Units.Decoder("127.0.0.22"))
            {
                decoder.VideoWallConfigure(2, 3, 1, 2);
                decoder.VideoWallSetup();
                Assert.True(unit.Has("VW.MAX_ROWS", "2"));
                Assert.True(unit.Has("VW.MAX_COLUMNS", "3"));
                Assert.True(unit.Has("VW.ROWS", "1"));
                Assert.True(unit.Has("VW.COLUMN", "2"));
                Assert.True(unit.Has("VW.ACTIVE", "TRUE"));

                decoder.VideoWallConfigure(0, 0, 0, 0);
                decoder.StreamSetRoute("127.0.0.20", "239.1.1.20");
                Assert.True(unit.Has("STREAM.HOST", "127.0.0.20"));
                // Read directly: once STREAM.HOST has arrived, the clear from the all-zero
                // configuration is expected to be there too.
                Assert.Equal("FALSE", unit.Settings["VW.ACTIVE"]);
            }
        }

        [Fact]
        public void CecCommandReachesUnitInHex()
        {
            using (var unit = Units.Start("127.0.0.23"))
            using (var decoder = Units.Decoder("127.0.0.23"))
            {
                decoder.SendCecCommand("AB");
                // Each character goes as its ASCII code in hex plus a space, joined by colons: 'A'
                // is 41 and 'B' is 42.
                Assert.True(unit.Has("VIDEO.SEND_CEC_GENERIC", "41 :42 "));
            }
        }
    }
}
