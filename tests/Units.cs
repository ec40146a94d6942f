using System;
using System.Threading;
using LanviRio;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs;

namespace Tests
{
    /// <summary>
    /// Starts stand-in units and endpoints with the credentials the tests use, and waits for what they receive.
    /// </summary>
    internal static class Units
    {
        public const string Username = "admin";

        public const string Password = "secret";

        public static WapiUnit Start(string address, params string[] settings)
        {
            var unit = new WapiUnit(address, Username, Password, settings);
            unit.Start();
            return unit;
        }

        public static VisionEncoder Encoder(string address)
        {
            return new VisionEncoder(address, NullLogger<VisionEncoder>.Instance) { Username = Username, Password = Password };
        }

        public static VisionDecoder Decoder(string address)
        {
            return new VisionDecoder(address, NullLogger<VisionDecoder>.Instance) { Username = Username, Password = Password };
        }

        public static bool Eventually(Func<bool> condition)
        {
            // Checks at most 100 times, 100 ms apart (about 10 s), and stops early once the
            // condition is true; the final call reports the state after the last wait.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            return condition();
        }

        public static bool Has(this WapiUnit unit, string key, string value)
        {
            // A missing key counts as not yet arrived; values compare exactly, case included.
            return Eventually(() => unit.Settings.TryGetValue(key, out var setting) && setting == value);
        }
    }
}
