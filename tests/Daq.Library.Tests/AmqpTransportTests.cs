/*
 * Tests NetworkController against a RabbitMQ server. They cover receiving and sending DAQ frames
 * through the amq.direct exchange, logging in with a token from a JWT provider, and a start that
 * fails on a wrong password. The first test opens its own connection and queue on the server. That
 * lets it publish a frame for the controller to receive and capture the frame the controller
 * publishes back. The first two tests stop the controller in a finally block, so a failed
 * assertion still closes its connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Daq.Library.Models;
using Daq.Library.Network;
using Daq.Library.Services;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace Daq.Library.Tests;

// Needs the RabbitMQ server that .ci/run starts on localhost (guest/guest).
public class AmqpTransportTests
{
    /// <summary>
    /// Returns a fixed token, so a test chooses exactly what the JWT provider hands over, including
    /// surrounding whitespace or a blank value.
    /// </summary>
    private sealed class TokenProvider : ISecureConnectJwtProvider
    {
        private readonly string _token;

        public TokenProvider(string token)
        {
            _token = token;
        }

        public Task<string> GetTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(_token);
    }

    /// <summary>
    /// The password here is "wrong", the one that makes AWrongPasswordFailsTheStart fail. A
    /// successful start with these options therefore shows that the login used the provider's token
    /// rather than this password.
    /// </summary>
    private static RabbitMqConnectionOptions JwtOptions() => new RabbitMqConnectionOptions
    {
        AuthMode = RabbitMqAuthMode.JwtProvider,
        Password = "wrong"
    };

    [Fact]
    public async Task NetworkControllerExchangesFramesOverAmqp()
    {
        await using var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // A server-named queue bound to rk.toDAQ captures what the controller publishes toward the
        // unit.
        var queue = await channel.QueueDeclareAsync();
        await channel.QueueBindAsync(queue.QueueName, "amq.direct", "rk.toDAQ");
        // TrySetResult keeps only the first delivery; any later ones are ignored.
        var published = new TaskCompletionSource<byte[]>();
        var consumer = new AsyncEventingBasicConsumer(channel);
        consumer.ReceivedAsync += (_, delivery) =>
        {
            published.TrySetResult(delivery.Body.ToArray());
            return Task.CompletedTask;
        };
        await channel.BasicConsumeAsync(queue.QueueName, true, consumer);

        var controller = new NetworkController();
        var states = new List<bool>();
        // Records every state change, so the final check can see exactly one connect followed by
        // one disconnect.
        controller.ConnectionStateChanged += (_, connected) => states.Add(connected);
        var raised = new TaskCompletionSource<NetworkPacket>();
        controller.PacketReceived += (_, packet) => raised.TrySetResult(packet);
        try
        {
            Assert.True(await controller.StartRabbitMqAsync("localhost", "5672", "/", "guest", "guest"), controller.LastErrorMessage);
            Assert.Equal(ConnectionType.Amqp, controller.CurrentConnectionType);

            // Frame gives device 7 and body C9 05 with checksum 0x32, because C9 + 05 = 0xCE and
            // 0x100 − 0xCE = 0x32. The received Data keeps the checksum byte.
            await channel.BasicPublishAsync("amq.direct", "rk.fromDAQ", CommunicationTests.Frame(7, 0xC9, 0x05));
            var packet = await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(new byte[] { 0xC9, 0x05, 0x32 }, packet.Data);
            // The raised packet is also queued, so TryReceive returns the very same object.
            Assert.True(controller.TryReceive(out var queued));
            Assert.Same(packet, queued);

            // 258 is 0x00000102, so the D1 frame carries 0 0 1 2, then the length 0 2, then the
            // body without a checksum.
            Assert.True(controller.Send(new byte[] { 0x49, 0x02 }, 258, "unit"));
            var frame = await published.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(new byte[] { (byte)'D', (byte)'1', 0, 0, 1, 2, 0, 2, 0x49, 0x02 }, frame);
        }
        finally
        {
            await controller.StopAsync();
        }

        // True comes from the start and false from StopAsync in the finally block.
        Assert.Equal(new[] { true, false }, states);
    }

    [Fact]
    public async Task JwtModeLogsInWithTheTrimmedTokenAndRejectsAMissingOne()
    {
        var controller = new NetworkController();
        try
        {
            // " guest\n" trims to "guest", the server's password. A blank token, or no provider at
            // all, fails the start and sets LastErrorMessage.
            Assert.True(await controller.StartRabbitMqAsync(JwtOptions(), new TokenProvider(" guest\n")), controller.LastErrorMessage);
            await controller.StopAsync();

            Assert.False(await controller.StartRabbitMqAsync(JwtOptions(), new TokenProvider("  ")));
            Assert.Equal("JWT provider returned an empty token.", controller.LastErrorMessage);

            Assert.False(await controller.StartRabbitMqAsync(JwtOptions()));
            Assert.Contains("JWT authentication requires", controller.LastErrorMessage);
        }
        finally
        {
            await controller.StopAsync();
        }
    }

    [Fact]
    public async Task AWrongPasswordFailsTheStart()
    {
        var controller = new NetworkController();

        Assert.False(await controller.StartRabbitMqAsync("localhost", "5672", "/", "guest", "wrong"));
        Assert.False(controller.IsRunning);
        Assert.NotNull(controller.LastErrorMessage);
    }
}
