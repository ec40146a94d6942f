using Xunit;

namespace Tests
{
    public class EncoderTests
    {
        [Fact]
        public void BitRateReachesUnitAndComesBackInStatus()
        {
            using (var unit = Units.Start("127.0.0.10"))
            using (var encoder = Units.Encoder("127.0.0.10"))
            {
                encoder.StreamSetBitRate("150M");
                Assert.True(unit.Has("STREAM.BITRATE", "150M"));

                encoder.GetStatus();
                // The getter is checked after a status request, which reads the rate back from the
                // unit.
                Assert.True(Units.Eventually(() => encoder.StreamGetBitRate() == "150M"));
            }
        }
    }
}
