/*
 * Checks credential and address setup. One test expects clients built without their own
 * credentials to use the process-wide VisionCore ones, and an instance Password to override them.
 * The other expects a decoder made without an address to take the address from the first Configure
 * call and keep it.
 */
using LanviRio;
using Microsoft.Extensions.Logging.Abstractions;
using Visionary;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        [Fact]
        public void ProcessWideCredentialsAreSentAndRefusalRaisesError()
        {
            using (var unit = Units.Start("127.0.0.40"))
            {
                VisionCore.Username = Units.Username;
                VisionCore.Password = Units.Password;
                try
                {
                    using (var encoder = new VisionEncoder("127.0.0.40", NullLogger<VisionEncoder>.Instance))
                    {
                        encoder.StreamStart();
                        Assert.True(unit.Has("STREAM.ENABLED", "TRUE"));
                    }

                    using (var encoder = new VisionEncoder("127.0.0.40", NullLogger<VisionEncoder>.Instance) { Password = "wrong" })
                    {
                        var refused = false;
                        encoder.CommunicationError += (sender, e) => refused = true;
                        encoder.StreamStop();
                        Assert.True(Units.Eventually(() => refused));
                        Assert.Equal("TRUE", unit.Settings["STREAM.ENABLED"]);
                    }
                }
                finally
                {
                    // The credentials are process-wide, so they are reset even when an assertion
                    // fails.
                    VisionCore.Username = null;
                    VisionCore.Password = null;
                }
            }
        }

        [Fact]
        public void ConfigureLateSetsUpEveryPath()
        {
            using (var unit = Units.Start("127.0.0.41"))
            using (var decoder = new VisionDecoder { Username = Units.Username, Password = Units.Password })
            {
                decoder.Configure("127.0.0.41");
                decoder.Configure("127.0.0.42");
                Assert.Equal("127.0.0.41", decoder.GetIpaddress());

                decoder.VideoOff();
                decoder.SerialSetBaudRate(19200);
                Assert.True(unit.Has("VIDEO.OUTPUT", "OFF"));
                Assert.True(unit.Has("SERIAL.BAUDRATE", "19200"));
            }
        }
    }
}
