/*
 * Checks range handling: a percent volume scaled onto the unit's level, invalid values refused,
 * and AnalogScaler mapping. AnalogScaler takes the output range first and the input range second.
 * It clamps inputs outside the input range and also maps falling ranges.
 */
using System;
using LanviRio;
using Microsoft.Extensions.Logging.Abstractions;
using Visionary;
using Xunit;

namespace Tests
{
    public class UnitTests
    {
        [Fact]
        public void BluetoothVolumePercentReachesUnitScaled()
        {
            using (var unit = Units.Start("127.0.0.30"))
            using (var decoder = Units.Decoder("127.0.0.30"))
            {
                decoder.BtSetVolumePercent(50);
                // 50 on 0..100 maps to 7.5 on 0..15, which is expected as 8, matching the scaler
                // test below.
                Assert.True(unit.Has("BT.SET_LEVEL", "8"));
            }
        }

        [Fact]
        public void InvalidValuesThrow()
        {
            using (var encoder = new VisionEncoder("127.0.0.31", NullLogger<VisionEncoder>.Instance))
            {
                Assert.Throws<Exception>(() => encoder.StreamSetBitRate("AUTO"));
                Assert.Throws<Exception>(() => encoder.StreamSetAudio("hdmi"));
                Assert.Throws<Exception>(() => encoder.BtLedMode("BLINK"));
                Assert.Throws<Exception>(() => encoder.BtSetVolumePercent(101));
                Assert.Throws<Exception>(() => encoder.BtSetVolumeUshort(65536));
                Assert.Throws<Exception>(() => encoder.BtSetVolumeDirect(16));
                Assert.Throws<Exception>(() => encoder.SerialSetBaudRate(1000));
                Assert.Throws<Exception>(() => encoder.SerialSetDataBits(9));
                Assert.Throws<Exception>(() => encoder.SerialSetParity("N"));
                Assert.Throws<Exception>(() => encoder.SerialSetStopBits(3));
            }
        }

        [Fact]
        public void ScalerClampsAndMapsInvertedRanges()
        {
            var scaler = new AnalogScaler(0, 15, 0, 100);
            Assert.Equal(0, scaler.GetScale(-5));
            Assert.Equal(15, scaler.GetScale(150));
            Assert.Equal(8, scaler.GetScale(50));

            var inverted = new AnalogScaler(100, 0, 0, 10);
            Assert.Equal(50, inverted.GetScale(5));
            // 100 - 2 × 10 = 80: the output falls as the input rises.
            Assert.Equal(80, inverted.GetScale(2));
            Assert.Equal(100, inverted.GetScale(-1));
            Assert.Equal(0, inverted.GetScale(11));
        }
    }
}
