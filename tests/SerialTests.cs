using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class SerialTests
    {
        [Fact]
        public async Task BridgeEchoesReconnectsAndDisables()
        {
            // Not in a using block, because the unit is replaced on each restart; the last one is
            // disposed after the decoder.
            var unit = Units.Start("127.0.0.50");
            using (var decoder = Units.Decoder("127.0.0.50"))
            {
                var connects = 0;
                var received = new StringBuilder();
                decoder.SerialClientEvents += (sender, e) => Interlocked.Increment(ref connects);
                decoder.ReceivedSerialData += (sender, e) =>
                {
                    lock (received)
                    {
                        received.Append(e.SValue);
                    }
                };

                await decoder.SerialEnable();
                Assert.Equal(1, connects);
                await decoder.SerialSend("hello");
                Assert.True(Units.Eventually(() =>
                {
                    lock (received)
                    {
                        // The unit echoes bytes unchanged, so the trailing CR LF is expected to be
                        // added on the decoder side.
                        return received.ToString() == "hello\r\n";
                    }
                }));

                unit.Dispose();
                unit = Units.Start("127.0.0.50");
                Assert.True(Units.Eventually(() => connects == 2 && decoder.SerialConnected));

                decoder.SerialDisable();
                Assert.True(unit.Has("SERIAL.ENABLED", "FALSE"));
                Assert.True(Units.Eventually(() => !decoder.SerialConnected));
                Thread.Sleep(1000);
                // After a full second there are still two connects, so no reconnect is expected
                // once the bridge is disabled.
                Assert.Equal(2, connects);

                await decoder.SerialEnable();
                unit.Dispose();
                unit = Units.Start("127.0.0.50");
                // Enabling gives the third connect and the restart gives the fourth.
                Assert.True(Units.Eventually(() => connects == 4 && decoder.SerialConnected));

                unit.Dispose();
                Assert.True(Units.Eventually(() => !decoder.SerialConnected));
                var sending = decoder.SerialSend("lost");
                Assert.Same(sending, await Task.WhenAny(sending, Task.Delay(5000)));
                // The send must end within 5 s, and ThrowsAsync<Exception> passes only for exactly
                // Exception, not for a subclass.
                await Assert.ThrowsAsync<Exception>(() => sending);
                unit = Units.Start("127.0.0.50");
                Assert.True(Units.Eventually(() => decoder.SerialConnected));
            }

            unit.Dispose();
        }

        [Fact]
        public void SettingsReachUnitAndStatusFillsGetters()
        {
            // The seeded values differ from the ones written, so the getters can report 9600, 8, n
            // and 1 only if the writes reached the unit; SERIAL.ENABLED=TRUE is what
            // SerialGetStatus is expected to report.
            using (var unit = Units.Start("127.0.0.51", "SERIAL.ENABLED=TRUE", "SERIAL.BAUDRATE=115200", "SERIAL.DATABITS=7", "SERIAL.PARITY=e", "SERIAL.STOPBITS=2"))
            using (var encoder = Units.Encoder("127.0.0.51"))
            {
                encoder.SerialSetBaudRate(9600);
                encoder.SerialSetDataBits(8);
                encoder.SerialSetParity("n");
                encoder.SerialSetStopBits(1);
                Assert.True(unit.Has("SERIAL.BAUDRATE", "9600"));
                Assert.True(unit.Has("SERIAL.DATABITS", "8"));
                Assert.True(unit.Has("SERIAL.PARITY", "n"));
                Assert.True(unit.Has("SERIAL.STOPBITS", "1"));

                encoder.GetStatus();
                Assert.True(Units.Eventually(() => encoder.SerialGetBaud() == 9600));
                Assert.True(encoder.SerialGetStatus());
                Assert.Equal(8, encoder.SerialGetDataBits());
                Assert.Equal("n", encoder.SerialGetParity());
                Assert.Equal(1, encoder.SerialGetStopBits());
            }
        }
    }
}
