using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Daq.Library.Communication;

namespace Daq.Broker;

/// <summary>
/// Receives DAQ datagrams on one UDP port and relays each, with its source IPv4 address, to every
/// application connected on the local TCP port, so several applications can share the port.
/// Runs until it is killed.
/// </summary>
public static class Program
{
    private static readonly List<NetworkStream> Clients = new();

    public static async Task Main()
    {
        var udpPort = ReadPort("DAQ_BROKER_UDP_PORT", BrokerProtocol.UdpListenPort);
        var tcpPort = ReadPort("DAQ_BROKER_TCP_PORT", BrokerProtocol.BrokerTcpPort);

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
        var listener = new TcpListener(IPAddress.Loopback, tcpPort);
        listener.Start();
        Console.WriteLine($"Daq.Broker started: UDP {udpPort}, TCP 127.0.0.1:{tcpPort}.");

        _ = AcceptClientsAsync(listener);
        while (true)
        {
            var result = await udp.ReceiveAsync();
            var frame = BrokerProtocol.EncodeFrame(result.RemoteEndPoint.Address.MapToIPv4().GetAddressBytes(), result.Buffer);
            NetworkStream[] clients;
            lock (Clients)
            {
                clients = Clients.ToArray();
            }

            foreach (var client in clients)
            {
                try
                {
                    await client.WriteAsync(frame);
                }
                catch (Exception)
                {
                    Drop(client);
                }
            }
        }
    }

    private static async Task AcceptClientsAsync(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            try
            {
                // Written and listed under one lock, so the handshake precedes the first frame
                // and every datagram after it reaches the client.
                lock (Clients)
                {
                    stream.Write(BrokerProtocol.EncodeHandshake());
                    Clients.Add(stream);
                }
            }
            catch (Exception)
            {
                client.Close();
                continue;
            }

            Console.WriteLine($"Client connected from {client.Client.RemoteEndPoint}.");
        }
    }

    private static void Drop(NetworkStream client)
    {
        lock (Clients)
        {
            Clients.Remove(client);
        }
        client.Socket.Close();
        Console.WriteLine("Client disconnected.");
    }

    private static int ReadPort(string variable, int defaultPort) =>
        int.TryParse(Environment.GetEnvironmentVariable(variable), out var port) ? port : defaultPort;
}
