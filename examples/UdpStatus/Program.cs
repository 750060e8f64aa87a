// Asks one unit for its status over UDP and prints every packet that arrives for five seconds.
// Usage: dotnet run --project examples/UdpStatus -- <unit address> <device number>
using System;
using System.Threading.Tasks;
using Daq.Library.Communication;
using Daq.Library.Network;
using Daq.Library.Protocols;

if (args.Length < 2 || !uint.TryParse(args[1], out var deviceNumber))
{
    Console.WriteLine("Usage: UdpStatus <unit address> <device number>");
    return 1;
}

using var network = new NetworkController();
network.PacketReceived += (_, packet) =>
    Console.WriteLine($"{packet.RemoteEndPoint?.Address} {(Daq3Command)packet.Data[0]}");

if (!await network.StartUdpAsync(BrokerProtocol.UdpListenPort))
{
    Console.WriteLine($"UDP start failed: {network.LastErrorMessage}");
    return 1;
}

network.Send(new[] { (byte)Daq3Command.GetStatus, (byte)deviceNumber }, deviceNumber, args[0]);
Console.WriteLine($"GetStatus sent to unit {deviceNumber} at {args[0]}; listening for 5 seconds.");
await Task.Delay(TimeSpan.FromSeconds(5));
await network.StopAsync();
return 0;
