// Starts a stand-in unit: dotnet run --project stubs/WapiUnit -- ADDRESS USERNAME PASSWORD [KEY=VALUE ...]
using Stubs;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: WapiUnit ADDRESS USERNAME PASSWORD [KEY=VALUE ...]");
    return 1;
}

using var unit = new WapiUnit(args[0], args[1], args[2], args[3..]);
unit.Start();
Console.WriteLine($"Stand-in unit on {args[0]}; stop it with Ctrl+C");
await Task.Delay(Timeout.Infinite);
return 0;
