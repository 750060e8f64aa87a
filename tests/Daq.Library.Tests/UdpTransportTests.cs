/*
 * Exercises the UDP receive paths over loopback. It covers UdpConnector on the fixed broker listen
 * port, LocalFanoutConnector starting and relaying through a Daq.Broker process,
 * NetworkController's start, receive, send and stop cycle, and WpcapConnector's packet capture.
 * AssertReceivesFromLoopback sends one status datagram and polls the given connector, so every
 * connector is judged by the same packet. FreePort supplies ports by binding an ephemeral TCP port
 * and releasing it. EndTestBrokers then kills the broker processes launched from the test output's
 * copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Daq.Library.Communication;
using Daq.Library.Network;
using SharpPcap;
using Xunit;

namespace Daq.Library.Tests;

public class UdpTransportTests
{
    /// <summary>
    /// These three bytes are sent as the test datagram and expected back unchanged.
    /// </summary>
    private static readonly byte[] Status = { 0xC9, 0x05, 0x01 };

    private static void SendFromLoopback(byte[] data, int port)
    {
        using var sender = new UdpClient();
        sender.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    private static void AssertReceivesFromLoopback(BaseConnector connector, int port)
    {
        SendFromLoopback(Status, port);
        // Waits up to 300 × 10 ms, three seconds, for data. Receive is called afterwards either
        // way, and the assertions decide the outcome.
        for (var i = 0; i < 300 && connector.DataAvailable() == 0; i++)
        {
            Thread.Sleep(10);
        }

        var packet = connector.Receive();
        Assert.NotNull(packet);
        // The sender's address is reported as a string.
        Assert.Equal("127.0.0.1", packet!.IpAddress);
        Assert.Equal(Status, packet.Data);
    }

    private static readonly string TestBrokerPath = Path.Combine(AppContext.BaseDirectory, "Daq.Broker", "Daq.Broker");

    // Ends the Daq.Broker processes started from this test output's own copy, and no other.
    private static void EndTestBrokers()
    {
        foreach (var process in Process.GetProcessesByName("Daq.Broker"))
        {
            using (process)
            {
                // A process whose MainModule is null compares unequal and is left running.
                if (process.MainModule?.FileName == TestBrokerPath)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }
    }

    internal static int FreePort()
    {
        // Port 0 lets the operating system choose a free port. The listener is stopped so the
        // caller can bind that port, though another process could take it in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task UdpConnectorReceivesAndReportsATakenPort()
    {
        var connector = new UdpConnector();
        var second = new UdpConnector();
        try
        {
            Assert.True(connector.Open());
            AssertReceivesFromLoopback(connector, BrokerProtocol.UdpListenPort);

            // While the first connector holds the port, the second Open returns false and reports
            // the conflict in LastErrorMessage.
            Assert.False(second.Open());
            Assert.Contains("already in use", second.LastErrorMessage);
        }
        finally
        {
            await connector.CloseAsync();
        }
    }

    [Fact]
    public async Task LocalFanoutStartsTheBrokerAndRelaysDatagrams()
    {
        var udpPort = FreePort();
        // Both the UDP port and the TCP port to the broker are fresh, so this test does not use
        // the fixed listen port of the test above.
        var connector = new LocalFanoutConnector(udpPort, FreePort(), TestBrokerPath);
        try
        {
            Assert.True(await connector.OpenAsync(), connector.LastErrorMessage);
            AssertReceivesFromLoopback(connector, udpPort);
        }
        finally
        {
            await connector.CloseAsync();
            // Ends any broker the connector launched, whether or not closing it did.
            EndTestBrokers();
        }
    }

    [Fact]
    public async Task LocalFanoutRefusesAPeerWithAnotherHandshake()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A fake peer accepts one connection and sends a handshake with byte 4 changed to 2. It
        // then stays connected for half a second while the connector reads it.
        var peer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var handshake = BrokerProtocol.EncodeHandshake();
            handshake[4] = 2;
            await client.GetStream().WriteAsync(handshake);
            await Task.Delay(500);
        });
        // The broker path does not exist, so the mismatch flag shows the connector reached the
        // listening peer and refused its handshake.
        var connector = new LocalFanoutConnector(FreePort(), ((IPEndPoint)listener.LocalEndpoint).Port, "/nonexistent/Daq.Broker");
        try
        {
            Assert.False(await connector.OpenAsync());
            Assert.True(connector.VersionMismatch);
            Assert.Contains("version mismatch", connector.LastErrorMessage);
            // Awaiting the peer rethrows any failure from its task.
            await peer;
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task NetworkControllerStartsReceivesSendsAndStops()
    {
        // A socket bound to loopback port 21234 stands in for a unit and receives what the
        // controller sends.
        using var unit = new UdpClient(new IPEndPoint(IPAddress.Loopback, 21234));
        var controller = new NetworkController();
        // TrySetResult keeps the first packet and ignores any later ones.
        var raised = new TaskCompletionSource<NetworkPacket>();
        controller.PacketReceived += (_, p) => raised.TrySetResult(p);
        var port = FreePort();
        try
        {
            Assert.True(await controller.StartUdpAsync(port, "127.0.0.1"), controller.LastErrorMessage);
            Assert.Equal(ConnectionType.Udp, controller.CurrentConnectionType);

            SendFromLoopback(Status, port);
            var packet = await raised.Task.WaitAsync(TimeSpan.FromSeconds(3));
            Assert.Equal(Status, packet.Data);
            Assert.Equal(IPAddress.Loopback, packet.RemoteEndPoint!.Address);
            // The raised packet is also queued, and TryReceive returns the same object.
            Assert.True(controller.TryReceive(out var queued));
            Assert.Same(packet, queued);

            Assert.True(controller.Send(new byte[] { 0x49, 0x07 }, 7, "127.0.0.1"));
            // A blank address makes Send return false, so only the first datagram reaches the
            // unit.
            Assert.False(controller.Send(new byte[] { 0x49, 0x07 }, 7, " "));
            var sent = await unit.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(3));
            Assert.Equal(new byte[] { 0x49, 0x07 }, sent.Buffer);
        }
        finally
        {
            await controller.StopAsync();
            EndTestBrokers();
        }

        // After StopAsync the controller reports not running and connection type None.
        Assert.False(controller.IsRunning);
        Assert.Equal(ConnectionType.None, controller.CurrentConnectionType);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int unshare(int flags);

    // Capture needs root and libpcap0.8. It runs on a thread of its own inside a network
    // namespace of its own, whose one interface is its loopback, so no real interface is touched.
    [Fact]
    public void WpcapConnectorCapturesDatagramsInItsOwnNetworkNamespace()
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                // This is the Linux CLONE_NEWNET flag, and unshare applies it to the calling
                // thread only.
                const int NewNetworkNamespace = 0x40000000;
                Assert.Equal(0, unshare(NewNetworkNamespace));
                // A new network namespace starts with loopback down, so it is brought up before
                // anything binds to it.
                Process.Start("ip", "link set lo up")!.WaitForExit();
                // The shared device list is refreshed so it reflects the new namespace's
                // interfaces.
                CaptureDeviceList.Instance.Refresh();
                var port = FreePort();
                var capture = new WpcapConnector(port, "127.0.0.1");
                try
                {
                    Assert.True(capture.Open());
                    AssertReceivesFromLoopback(capture, port);
                }
                finally
                {
                    capture.Close();
                }
            }, TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
        }
        finally
        {
            // Refreshing again from the test thread, outside the namespace, keeps the shared
            // device list from holding the namespace's interfaces for later users.
            CaptureDeviceList.Instance.Refresh();
        }
    }
}
