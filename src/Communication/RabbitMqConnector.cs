/*
 * Carries DAQ packets over a RabbitMQ direct exchange through a SecureConnect message channel that
 * publishes on one routing key and subscribes to five. OpenAsync builds and starts the channel,
 * then opens the base connector. The send loop reconnects while _doConnect is set, keeps
 * _isConnected in step with the channel and publishes queued packets. Incoming bodies arrive
 * through the MessageReceived event and are parsed byte by byte into the receive queue, so the
 * receive loop only idles. Every teardown goes through DisconnectFromRabbitMQAsync: CloseAsync,
 * failed opens, detected disconnects and publish errors.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Daq.Library.Models;
using Daq.Library.Services;
using Seismic.Core;

namespace Daq.Library.Communication
{
    public class RabbitMqConnector : BaseConnector
    {
        /// <summary>
        /// One Packetizer serves both directions: MakePacket frames outgoing packets in the send
        /// loop, and Parse consumes incoming bytes in the MessageReceived handler.
        /// </summary>
        readonly Packetizer _packetizer = new Packetizer();

        private readonly RabbitMqConnectionOptions _connectionOptions;
        private readonly ISecureConnectJwtProvider _jwtProvider;

        // Transport factory; null in production, where a SecureConnect.Client.MessageChannel is built. Set only through the test constructor below.
        private readonly Func<SecureConnect.Configuration.RabbitMQConfig, SecureConnect.Client.MessageChannelOptions, SecureConnect.Configuration.LicenseOptions, SecureConnect.Client.IMessageChannel> _messageChannelFactory;

        /// <summary>
        /// Null whenever no transport exists; DisconnectFromRabbitMQAsync clears it so the next
        /// OpenInternalAsync builds a fresh channel and subscribes the handler again.
        /// </summary>
        private SecureConnect.Client.IMessageChannel _messageChannel;

        /// <summary>
        /// Last known connection state, changed only through SetConnected so that
        /// ConnectionStateChanged fires once per transition.
        /// </summary>
        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
        }

        public event EventHandler<bool> ConnectionStateChanged;

        /// <summary>
        /// Raises the event only on a real change; for example, after a publish failure has already
        /// set false, the SetConnected(false) in DisconnectFromRabbitMQAsync raises nothing.
        /// </summary>
        private void SetConnected(bool connected)
        {
            if (_isConnected == connected)
                return;

            _isConnected = connected;
            ConnectionStateChanged?.Invoke(this, connected);
        }


        /// <summary>
        /// Set by OpenAsync and cleared by CloseAsync or by a failed OpenAsync; while it is false,
        /// SendTickAsync makes no reconnect attempts.
        /// </summary>
        private bool _doConnect;     //flag to connect or not for next time around

        private string _exchangeName = "amq.direct";
        private string _commandRoutingKey = "rk.fromDAQ";
        private string _dataRoutingKey = "rk.dataDAQ";
        private string _monitorRoutingKey = "rk.monitorDAQ";
        private string _debugRoutingKey = "rk.debugDAQ";
        private string _statusRoutingKey = "rk.statusDAQ";
        private string _sendRoutingKey = "rk.toDAQ";

        /// <summary>
        /// Copied from the options in the constructor. CreateRabbitMqConfig reads these fields
        /// rather than the options, so later assignments take effect the next time a channel is
        /// built.
        /// </summary>
        public string Host;
        public string Port;
        public string VHost;
        public string User;
        public string Password;

        // Backward-compatible password/JWT constructor; RabbitMqConnectionOptions remains the full-featured path.
        public RabbitMqConnector(RabbitMqConnectionOptions connectionOptions, ISecureConnectJwtProvider jwtProvider = null)
            : this(connectionOptions, jwtProvider, null)
        {
        }

        public RabbitMqConnector(string host, string port, string vhost, string user, string password) : this(host, port, vhost, user, password, null)
        {
        }

        // Test seam: runs the real send path against the given transport channel.
        internal RabbitMqConnector(string host, string port, string vhost, string user, string password, SecureConnect.Client.IMessageChannel messageChannel)
            : this(new RabbitMqConnectionOptions { Host = host, Port = port, VirtualHost = vhost, UserName = user, Password = password }, null,
                  messageChannel == null
                      ? null
                      : new Func<SecureConnect.Configuration.RabbitMQConfig, SecureConnect.Client.MessageChannelOptions, SecureConnect.Configuration.LicenseOptions, SecureConnect.Client.IMessageChannel>(
                          (_, _, _) => messageChannel))
        {
        }

        /// <summary>
        /// Every other constructor ends here; connectionOptions is required, and a null factory
        /// makes OpenInternalAsync build the real SecureConnect channel.
        /// </summary>
        internal RabbitMqConnector(
            RabbitMqConnectionOptions connectionOptions,
            ISecureConnectJwtProvider jwtProvider,
            Func<SecureConnect.Configuration.RabbitMQConfig, SecureConnect.Client.MessageChannelOptions, SecureConnect.Configuration.LicenseOptions, SecureConnect.Client.IMessageChannel> messageChannelFactory)
        {
            _connectionOptions = connectionOptions ?? throw new ArgumentNullException(nameof(connectionOptions));
            _jwtProvider = jwtProvider;
            _messageChannelFactory = messageChannelFactory;
            Host = _connectionOptions.Host;
            Port = _connectionOptions.Port;
            VHost = _connectionOptions.VirtualHost;
            User = _connectionOptions.UserName;
            Password = _connectionOptions.Password;
        }


        [Obsolete("Use OpenAsync() instead.")]
        public override bool Open()
        {
            return OpenAsync().GetAwaiter().GetResult();
        }

        [Obsolete("Use CloseAsync() instead.")]
        public override void Close()
        {
            CloseAsync().GetAwaiter().GetResult();
        }

        public override async Task<bool> OpenAsync()
        {
            // Raised before the first connect and lowered if that connect fails, so base.Open()
            // runs only after the transport has started, and a failed open leaves nothing for the
            // send loop to retry.
            _doConnect = true;
            if (!await OpenInternalAsync().ConfigureAwait(false))
            {
                _doConnect = false;
                return false;
            }
            return base.Open();
        }

        public override async Task CloseAsync()
        {
            // Cleared first so the send loop does not begin a reconnect while the base connector
            // and the transport are shutting down.
            _doConnect = false;
            base.Close();
            await DisconnectFromRabbitMQAsync().ConfigureAwait(false);
        }

        private SecureConnect.Configuration.RabbitMQConfig CreateRabbitMqConfig()
        {
            // Falls back to 5672 when Port is null or not an integer; for example "abc" gives 5672
            // and "5673" gives 5673.
            var port = int.TryParse(Port, out var parsedPort) ? parsedPort : 5672;
            return new SecureConnect.Configuration.RabbitMQConfig
            {
                HostName = Host,
                Port = port,
                UserName = User,
                Password = Password,
                VirtualHost = VHost,
            };
        }
        
        private SecureConnect.Configuration.LicenseOptions CreateLicenseOptions(SecureConnect.Configuration.RabbitMQConfig rabbitMqConfig)
        {
            // Only JwtProvider mode produces license options; every other mode returns null.
            if (_connectionOptions?.AuthMode != RabbitMqAuthMode.JwtProvider)
                return null;

            // The message must keep the phrase "JWT authentication", because the first catch in
            // OpenInternalAsync filters on it to report this error without the generic connection
            // log entry.
            if (_jwtProvider == null)
                throw new InvalidOperationException("JWT authentication requires an ISecureConnectJwtProvider.");

            return SecureConnectJwtLicenseAdapter.CreateLicenseOptions(rabbitMqConfig, _jwtProvider);
        }

        private SecureConnect.Client.MessageChannelOptions CreateMessageChannelOptions()
        {
            // Publishes with rk.toDAQ and subscribes to the five inbound keys on amq.direct.
            return new SecureConnect.Client.MessageChannelOptions
            {
                Direction = SecureConnect.Client.MessageChannelDirection.Bidirectional,
                ExchangeName = _exchangeName,
                PublishRoutingKey = _sendRoutingKey,
                SubscriptionRoutingKeys = new[]
                {
                    _commandRoutingKey,
                    _dataRoutingKey,
                    _monitorRoutingKey,
                    _statusRoutingKey,
                    _debugRoutingKey,
                },
                PrefetchCount = 100,
            };
        }

        private async Task<bool> OpenInternalAsync()
        {
            // A connected channel is reused as is. A disconnected one is restarted rather than
            // rebuilt, so MessageReceived is subscribed only when a channel is created.
            if (_messageChannel?.IsConnected == true)
                return true;

            try
            {
                if (_messageChannel == null)
                {
                    // The factory path builds the same config and license options as production,
                    // so the JWT checks in CreateLicenseOptions also run for test channels.
                    if (_messageChannelFactory != null)
                    {
                        var testRabbitMqConfig = CreateRabbitMqConfig();
                        var testLicenseOptions = CreateLicenseOptions(testRabbitMqConfig);
                        _messageChannel = _messageChannelFactory(testRabbitMqConfig, CreateMessageChannelOptions(), testLicenseOptions);
                    }
                    else
                    {
                        var rabbitMqConfig = CreateRabbitMqConfig();
                        var licenseOptions = CreateLicenseOptions(rabbitMqConfig);
                        _messageChannel = new SecureConnect.Client.MessageChannel(rabbitMqConfig, CreateMessageChannelOptions(), null, licenseOptions);
                    }
                    _messageChannel.MessageReceived += OnMessageReceived;
                }

                await _messageChannel.StartAsync().ConfigureAwait(false);
                // The result is the channel's IsConnected after StartAsync, which can be false
                // without an exception; in that case the caller gets false while the channel is
                // kept for a later restart.
                SetConnected(_messageChannel.IsConnected);
                return _isConnected;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("JWT authentication"))
            {
                // A missing JWT provider is reported only through LastErrorMessage, and the partly
                // built channel is torn down.
                LastErrorMessage = ex.Message;
                await DisconnectFromRabbitMQAsync().ConfigureAwait(false);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the channel is disposed, so the next attempt
                // starts from a new channel.
                LastErrorMessage = ex.Message;
                MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Error, "Cannot connect to the server!");
                await DisconnectFromRabbitMQAsync().ConfigureAwait(false);
                return false;
            }
        }

        private async Task DisconnectFromRabbitMQAsync()
        {
            // The field is cleared before the slow stop, so SendTickAsync's snapshot sees null and
            // OpenInternalAsync creates a new channel instead of reusing this one.
            var messageChannel = _messageChannel;
            _messageChannel = null;

            if (messageChannel == null)
                return;

            // Unsubscribing first stops deliveries that arrive during shutdown from reaching the
            // receive queue.
            messageChannel.MessageReceived -= OnMessageReceived;
            try
            {
                // Wait a bounded amount for the transport to stop, then dispose regardless.
                await WaitWithTimeoutAsync(messageChannel.StopAsync(), 2000).ConfigureAwait(false);
            }
            catch
            {
                // Continue with disposal if transport shutdown is interrupted.
            }
            finally
            {
                // Dispose and the state change run even if the stop timed out or threw, so
                // _isConnected is false after every call that found a channel.
                messageChannel.Dispose();
                SetConnected(false);
            }
        }
        
        #region Private Methods

        /// <summary>
        /// Receiving happens through OnMessageReceived, so this loop only waits for cancellation.
        /// </summary>
        protected override async Task ReceiveTickAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Holds at most one packet in pendingPacket. A packet is taken from the queue once and
        /// cleared only after a successful publish, so a packet whose publish failed is retried
        /// after reconnection.
        /// </summary>
        protected override async Task SendTickAsync(CancellationToken cancellationToken)
        {
            DaqPacket pendingPacket = null;
            while (IsOpen() && !cancellationToken.IsCancellationRequested)
            {
                if (!_isConnected)
                {
                    // After CloseAsync or a failed OpenAsync the loop idles instead of
                    // reconnecting.
                    if (!_doConnect)
                    {
                        await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Normal, "Connecting to " + Host + " (VHost: " + VHost + ")");
                    if (!await OpenInternalAsync().ConfigureAwait(false))
                    {
                        // Failed reconnects are spaced 10 seconds apart.
                        await DelayAsync(10000, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                }

                // Snapshot of the channel, because DisconnectFromRabbitMQAsync, for example from
                // CloseAsync, can null the field while this iteration runs.
                var messageChannel = _messageChannel;
                if (messageChannel == null)
                {
                    SetConnected(false);
                    await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Brings _isConnected in line with the transport's own state and logs each
                // transition; a lost connection is torn down so the next iteration goes through
                // OpenInternalAsync.
                if (_isConnected != messageChannel.IsConnected)
                {
                    var connected = messageChannel.IsConnected;
                    MessageLog.AddMessage(DateTime.UtcNow, connected ? LogMessageType.Normal : LogMessageType.Alarm,
                        connected ? "Connected to the server (VHost: " + VHost + ")" : "Disconnected from the server");
                    SetConnected(connected);

                    if (!connected)
                    {
                        await DisconnectFromRabbitMQAsync().ConfigureAwait(false);
                        await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                }

                // A new packet is taken only when none is waiting to be retried.
                if (pendingPacket == null && GetFromSendQueue(out var packet) > 0)
                    pendingPacket = packet;

                if (pendingPacket == null)
                {
                    // An empty queue is polled every 10 ms.
                    await DelayAsync(10, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The payload is rebuilt from pendingPacket on every attempt, retries included.
                var payload = _packetizer.MakePacket(pendingPacket);
                try
                {
                    await messageChannel.PublishAsync(payload, cancellationToken).ConfigureAwait(false);
                    pendingPacket = null;
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is SocketException)
                {
                    // Only IO, invalid-operation and socket errors are treated as a lost
                    // connection; other exceptions propagate out of the send loop.
                    SetConnected(false);
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Alarm, "RabbitMQ publish interrupted; waiting for reconnection.");
                    await DisconnectFromRabbitMQAsync().ConfigureAwait(false);
                    await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private void OnMessageReceived(object sender, SecureConnect.Client.MessageReceivedEventArgs args)
        {
            // Each body byte goes through Parse, which returns a packet only for some bytes, so
            // one message can add zero, one or several packets to the receive queue.
            var bytes = args.Body;

            foreach (var byteValue in bytes)
            {
                var parsedPacket = _packetizer.Parse(byteValue);
                if (parsedPacket != null)
                    AddToReceiveQueue(parsedPacket);
            }
        }

        /// <summary>
        /// Returns false once timeoutMs passes, without waiting for the task any further. If the
        /// task finishes first it is awaited, so its exception reaches the caller, where
        /// DisconnectFromRabbitMQAsync's catch absorbs it.
        /// </summary>
        private static async Task<bool> WaitWithTimeoutAsync(Task task, int timeoutMs)
        {
            var completed = await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, task))
                return false;

            await task.ConfigureAwait(false);
            return true;
        }

        #endregion
    }

}
