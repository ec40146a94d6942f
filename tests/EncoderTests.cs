using LanviRio;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests
{
    public class EncoderTests
    {
        [Fact]
        public void BitRateReachesUnitAndComesBackInStatus()
        {
            using (var unit = Units.Start("127.0.0.10"))
            using (var encoder = new VisionEncoder("127.0.0.10", NullLogger<VisionEncoder>.Instance) { Username = Units.Username, Password = Units.Password })
            {
                encoder.StreamSetBitRate("150M");
                Assert.True(unit.Has("STREAM.BITRATE", "150M"));

                encoder.GetStatus();
                Assert.True(Units.Eventually(() => encoder.StreamGetBitRate() == "150M"));
            }
        }
    }
}
