// dotnet run --project example -- ENCODER_ADDRESS DECODER_ADDRESS USERNAME PASSWORD
using System;
using System.Threading;
using LanviRio;
using Microsoft.Extensions.Logging;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: example ENCODER_ADDRESS DECODER_ADDRESS USERNAME PASSWORD");
    return 1;
}

using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
using var encoder = new VisionEncoder(args[0], loggerFactory.CreateLogger<VisionEncoder>()) { Username = args[2], Password = args[3] };
using var decoder = new VisionDecoder(args[1], loggerFactory.CreateLogger<VisionDecoder>()) { Username = args[2], Password = args[3] };

encoder.GetStatus();
// Polls up to 50 times, 100 ms apart (about 5 s), for the status reply to set UnitName; if no
// reply arrives, the loop just ends and the next line prints whatever the properties hold.
for (var i = 0; i < 50 && encoder.UnitName == null; i++)
{
    Thread.Sleep(100);
}

Console.WriteLine($"Encoder {encoder.UnitName}: multicast {encoder.MultiCastAddress}, bit rate {encoder.StreamGetBitRate()}");

// Subscribed before the route is set, so a host change reported during StreamSetRoute is not
// missed.
decoder.StreamHostChanged += (sender, e) => Console.WriteLine($"Decoder reports {e.MsgType}: {e.SValue}");
decoder.StreamSetRoute(encoder);
Console.WriteLine($"Decoder route host: {decoder.StreamGetRouteHost()}");

using var received = new ManualResetEventSlim();
decoder.ReceivedSerialData += (sender, e) =>
{
    Console.Write($"Serial received: {e.SValue}");
    received.Set();
};
await decoder.SerialEnable();
await decoder.SerialSend("hello");
// Waits at most 5 s for the echo; on timeout Wait returns false, which is not checked, so the exit
// code is 0 either way.
received.Wait(TimeSpan.FromSeconds(5));
return 0;
