// Stand-in for the unpublished SecureConnect library: only the members that Daq.Library calls.
// The channel does its work through RabbitMQ.Client.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SecureConnect.Configuration;

namespace SecureConnect.Client
{
    public enum MessageChannelDirection
    {
        Bidirectional
    }

    public class MessageChannelOptions
    {
        public MessageChannelDirection Direction { get; set; }
        public string ExchangeName { get; set; } = string.Empty;
        public string PublishRoutingKey { get; set; } = string.Empty;
        public IReadOnlyList<string> SubscriptionRoutingKeys { get; set; } = Array.Empty<string>();
        public ushort PrefetchCount { get; set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(byte[] body)
        {
            Body = body;
        }

        public byte[] Body { get; }
    }

    public interface IMessageChannel : IDisposable
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        bool IsConnected { get; }

        Task StartAsync();

        Task StopAsync();

        Task PublishAsync(byte[] body, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Publishes to the options' exchange with the publish routing key, and raises MessageReceived
    /// for each body delivered to a server-named exclusive queue bound with every subscription key.
    /// </summary>
    public class MessageChannel : IMessageChannel
    {
        private readonly RabbitMQConfig _config;
        private readonly MessageChannelOptions _options;
        private readonly LicenseOptions? _licenseOptions;
        private IConnection? _connection;
        private IChannel? _channel;

        public MessageChannel(RabbitMQConfig config, MessageChannelOptions options, SecureConnectOptions? secureConnectOptions, LicenseOptions? licenseOptions)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _licenseOptions = licenseOptions;
        }

        public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

        public bool IsConnected => _connection?.IsOpen == true;

        public async Task StartAsync()
        {
            if (IsConnected)
            {
                return;
            }

            await StopAsync().ConfigureAwait(false);

            var factory = new ConnectionFactory
            {
                HostName = _config.HostName,
                Port = _config.Port,
                VirtualHost = _config.VirtualHost,
                UserName = _config.UserName,
                Password = _config.Password
            };

            // A licence provider replaces the endpoint and uses its token as the password.
            if (_licenseOptions?.Provider != null)
            {
                var payload = await _licenseOptions.Provider.GetLicenseAsync(CancellationToken.None).ConfigureAwait(false);
                factory.HostName = payload.ServerAddress;
                factory.Port = payload.Port;
                factory.VirtualHost = payload.VirtualHost;
                factory.Password = payload.Token;
            }

            _connection = await factory.CreateConnectionAsync().ConfigureAwait(false);
            _channel = await _connection.CreateChannelAsync().ConfigureAwait(false);
            await _channel.BasicQosAsync(0, _options.PrefetchCount, false).ConfigureAwait(false);

            var queue = await _channel.QueueDeclareAsync(string.Empty, durable: false, exclusive: true, autoDelete: true).ConfigureAwait(false);
            foreach (var routingKey in _options.SubscriptionRoutingKeys)
            {
                await _channel.QueueBindAsync(queue.QueueName, _options.ExchangeName, routingKey).ConfigureAwait(false);
            }

            var consumer = new AsyncEventingBasicConsumer(_channel);
            consumer.ReceivedAsync += (_, delivery) =>
            {
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs(delivery.Body.ToArray()));
                return Task.CompletedTask;
            };
            await _channel.BasicConsumeAsync(queue.QueueName, autoAck: true, consumer).ConfigureAwait(false);
        }

        public async Task StopAsync()
        {
            var channel = _channel;
            var connection = _connection;
            _channel = null;
            _connection = null;

            if (channel != null)
            {
                await channel.DisposeAsync().ConfigureAwait(false);
            }

            if (connection != null)
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }
        }

        public async Task PublishAsync(byte[] body, CancellationToken cancellationToken = default)
        {
            var channel = _channel ?? throw new InvalidOperationException("The message channel is not started.");
            await channel.BasicPublishAsync(_options.ExchangeName, _options.PublishRoutingKey, body, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
        }
    }
}
