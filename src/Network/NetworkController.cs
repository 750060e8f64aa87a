/*
 * Owns one active transport connector at a time, either from the UDP chain or RabbitMQ, and moves
 * received packets through a background thread into a bounded queue. Starting any connector first
 * stops the previous one and waits for its receive thread. It then opens the new connector under a
 * 15 second limit. Only after a successful open is the controller marked running and the receive
 * thread started. Callers can subscribe to PacketReceived, which fires on the receive thread only
 * for packets the queue accepted, or poll TryReceive. Stopping clears the queue, detaches
 * connector events and reports disconnection.
 */
using Daq.Library.Communication;
using Daq.Library.Models;
using Daq.Library.Services;
using Seismic.Core;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Daq.Library.Network
{
    public class NetworkController : IDisposable
    {
        private static readonly TimeSpan ConnectorOpenTimeout = TimeSpan.FromSeconds(15);

        private readonly PacketQueue _rxQueue;
        private BaseConnector? _connector;
        private Thread? _receiveThread;
        private bool _isRunning;
        private ConnectionType _connectionType;
        private EventHandler<bool>? _connectorConnectionStateHandler;

        public ConnectionType CurrentConnectionType => _connectionType;
        public bool IsRunning => _isRunning;
        public int RxQueueCount => _rxQueue.Count;
        public long RxMemoryUsed => _rxQueue.MemoryUsed;
        public string? LastErrorMessage { get; private set; }
        public event EventHandler<NetworkPacket>? PacketReceived;
        public event EventHandler<Exception>? NetworkError;
        public event EventHandler<bool>? ConnectionStateChanged;

        public NetworkController()
        {
            // Caps the queue at 10000 packets and 1000000000 bytes of payload. The 1500 bounds
            // only the sizes CreatePacket allocates, not the packets that are enqueued.
            _rxQueue = new PacketQueue(maxPackets: 10000, maxPacketSize: 1500, memoryLimitBytes: 1000000000);
        }

        public async Task<bool> StartUdpAsync(int port, string listenAddress = null)
        {
            LastErrorMessage = null;

            var connectorChain = BuildUdpConnectorChain(port, listenAddress);
            // Connectors are tried in order: packet capture, then the local fanout over TCP, then
            // a plain UDP socket. Any failed open moves on to the next factory, and the checks
            // below only log the reason. The exception is a fanout version mismatch, which ends
            // the chain and keeps its error in LastErrorMessage.
            foreach (var (name, factory) in connectorChain)
            {
                var connector = factory();
                if (await StartConnectorAsync(connector, ConnectionType.Udp).ConfigureAwait(false))
                {
                    return true;
                }

                if (connector is WpcapConnector wpcap && wpcap.PermissionDenied)
                {
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Warning,
                        "SharpPcap capture permission denied, trying Daq.Broker connector.");
                    continue;
                }

                if (connector is LocalFanoutConnector fanout)
                {
                    if (fanout.VersionMismatch)
                    {
                        LastErrorMessage = fanout.LastErrorMessage;
                        return false;
                    }

                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Warning,
                        "Daq.Broker connector unavailable, using UDP socket connector.");
                }
            }

            return false;
        }

        /// <summary>
        /// Factories are returned instead of instances, so each connector is built only when its
        /// turn comes.
        /// </summary>
        internal static (string Name, Func<BaseConnector> Factory)[] BuildUdpConnectorChain(int port, string? listenAddress) =>
            new (string, Func<BaseConnector>)[]
            {
                ("Wpcap", () => new WpcapConnector(port, listenAddress)),
                ("LocalFanout", () => new LocalFanoutConnector(port, BrokerProtocol.BrokerTcpPort, null)),
                ("Udp", () => new UdpConnector(port, listenAddress))
            };

        public Task<bool> StartRabbitMqAsync(RabbitMqConnectionOptions options, ISecureConnectJwtProvider? jwtProvider = null)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            LastErrorMessage = null;
            var connector = new RabbitMqConnector(options, jwtProvider);
            return StartConnectorAsync(connector, ConnectionType.Amqp);
        }

        public Task<bool> StartRabbitMqAsync(string host, string port, string vhost, string user, string password)
        {
            LastErrorMessage = null;
            var connector = new RabbitMqConnector(host, port, vhost, user, password);
            return StartConnectorAsync(connector, ConnectionType.Amqp);
        }

        public bool SendBroadcast(byte[] data)
        {
            // Returns false when no connector is open. True means the packet was handed to the
            // connector, not that it was delivered.
            if (_connector == null || !_connector.IsOpen()) return false;
            // Device number uint.MaxValue together with the limited broadcast address marks the
            // packet as meant for all devices.
            var p = new DaqPacket
            {
                DaqNum = uint.MaxValue,
                IpAddress = "255.255.255.255",
                Data = data
            };
            _connector.Send(p);
            return true;
        }

        public bool Send(byte[] data, uint deviceNumber, string address)
        {
            if (_connector == null || !_connector.IsOpen()) return false;
            // A blank address is refused before a packet is built, while deviceNumber is passed
            // through unchecked.
            if (string.IsNullOrWhiteSpace(address)) return false;

            var p = new DaqPacket
            {
                DaqNum = deviceNumber,
                IpAddress = address,
                Data = data
            };

            _connector.Send(p);
            return true;
        }

        public bool TryReceive(out NetworkPacket packet, int timeoutMs = 0)
        {
            // A queued packet is returned at once. Otherwise, with a positive timeout, the queue
            // is polled about every millisecond until the deadline. A timeout of zero or less
            // returns false immediately. Thread.Sleep(1) can oversleep, so the wait may end
            // slightly after timeoutMs.
            if (_rxQueue.TryDequeue(out packet))
                return true;
            if (timeoutMs > 0)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(1);
                    if (_rxQueue.TryDequeue(out packet))
                        return true;
                }
            }
            return false;
        }

        [Obsolete("Use StopAsync() instead.")]
        public void Stop()
        {
            if (!_isRunning)
            {
                LastErrorMessage = null;
                return;
            }

            // Running is cleared first so the receive loop exits on its next pass. Events are
            // detached while _connector still holds the connector, since the unsubscribe reads
            // that field.
            _isRunning = false;
            UnsubscribeConnectorConnectionState();

            if (_connector != null)
            {
                try
                {
                    // Blocks the caller until the close finishes. Close errors are swallowed so
                    // the rest of the teardown always runs.
                    _connector.CloseAsync().GetAwaiter().GetResult();
                }
                catch { }
            }
            _connector = null;
            // Packets not yet read are discarded, and the count and memory totals reset to zero.
            _rxQueue.Clear();
            _connectionType = ConnectionType.None;
            LastErrorMessage = null;
            ConnectionStateChanged?.Invoke(this, false);
        }

        public async Task StopAsync()
        {
            // When not running, this only resets LastErrorMessage and raises no event.
            if (!_isRunning)
            {
                LastErrorMessage = null;
                return;
            }

            _isRunning = false;
            UnsubscribeConnectorConnectionState();

            if (_connector != null)
            {
                try { await _connector.CloseAsync().ConfigureAwait(false); } catch { }
            }
            _connector = null;
            _rxQueue.Clear();
            _connectionType = ConnectionType.None;
            LastErrorMessage = null;
            ConnectionStateChanged?.Invoke(this, false);
        }

        private void UnsubscribeConnectorConnectionState()
        {
            // Only RabbitMQ connectors are subscribed to, so other connector types have nothing to
            // detach.
            if (_connector is RabbitMqConnector rmq && _connectorConnectionStateHandler != null)
            {
                rmq.ConnectionStateChanged -= _connectorConnectionStateHandler;
            }
            _connectorConnectionStateHandler = null;
        }

        private async Task<bool> StartConnectorAsync(BaseConnector connector, ConnectionType type)
        {
            try
            {
                // Stop blocks on the old connector's close even though this method is async. The old
                // receive thread is waited for, so it cannot read from the new connector.
                Stop();
                // The join is skipped on the receive thread itself, which would otherwise wait on
                // itself forever.
                if (_receiveThread != null && _receiveThread != Thread.CurrentThread)
                    _receiveThread.Join();
                LastErrorMessage = null;
                _connector = connector;

                var openTask = _connector.OpenAsync();
                var timeoutTask = Task.Delay(ConnectorOpenTimeout);
                var completedTask = await Task.WhenAny(openTask, timeoutTask).ConfigureAwait(false);

                // On timeout the connector is closed and disconnection is reported, while the
                // controller stays not running.
                if (completedTask == timeoutTask)
                {
                    LastErrorMessage = $"Network connector open timed out after {ConnectorOpenTimeout.TotalSeconds:0} seconds (check network permissions)";
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Warning, LastErrorMessage);
                    await connector.CloseAsync().ConfigureAwait(false);
                    _connector = null;
                    ConnectionStateChanged?.Invoke(this, false);
                    return false;
                }

                if (!await openTask.ConfigureAwait(false))
                {
                    // The connector's own error text is kept when it has one. Otherwise a message
                    // naming the connection type is built.
                    LastErrorMessage = connector.LastErrorMessage ?? $"Failed to open {type} connector.";
                    await connector.CloseAsync().ConfigureAwait(false);
                    _connector = null;
                    ConnectionStateChanged?.Invoke(this, false);
                    return false;
                }

                LastErrorMessage = null;
                _connectionType = type;
                _isRunning = true;

                // A RabbitMQ connector can be open without being connected, so its current
                // IsConnected is reported and its later changes are forwarded. Other connectors
                // report connected as soon as they open.
                if (connector is RabbitMqConnector rabbitMqConnector)
                {
                    _connectorConnectionStateHandler = (_, connected) =>
                        ConnectionStateChanged?.Invoke(this, connected);
                    rabbitMqConnector.ConnectionStateChanged += _connectorConnectionStateHandler;
                    ConnectionStateChanged?.Invoke(this, rabbitMqConnector.IsConnected);
                }
                else
                {
                    ConnectionStateChanged?.Invoke(this, true);
                }

                // A background thread does not keep the process alive at exit.
                _receiveThread = new Thread(ReceiveLoop) { IsBackground = true };
                _receiveThread.Start();
                return true;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                // This path closes synchronously, raises NetworkError, and then reports
                // disconnection.
                connector.Close();
                _connector = null;
                NetworkError?.Invoke(this, ex);
                ConnectionStateChanged?.Invoke(this, false);
                return false;
            }
        }

        private void ReceiveLoop()
        {
            // The connector is read once per pass, so a Stop on another thread cannot null it
            // between the checks.
            BaseConnector? connector;
            // The loop ends for good once the controller stops or the connector closes, and
            // nothing here restarts it.
            while (_isRunning && (connector = _connector) != null && connector.IsOpen())
            {
                try
                {
                    if (connector.DataAvailable() > 0)
                    {
                        var receivedPacket = connector.Receive();
                        if (receivedPacket != null)
                        {
                            var networkPacket = ToNetworkPacket(receivedPacket);
                            // A full queue drops the packet silently and PacketReceived is
                            // skipped. Handlers run on this thread, so a slow handler delays
                            // further reads.
                            if (_rxQueue.TryEnqueue(networkPacket))
                            {
                                PacketReceived?.Invoke(this, networkPacket);
                            }
                        }
                    }
                    else
                    {
                        // Sleeping 1 ms while idle keeps the loop from spinning. After an error it
                        // waits 10 ms before trying again.
                        Thread.Sleep(1);
                    }
                }
                catch (Exception ex)
                {
                    NetworkError?.Invoke(this, ex);
                    Thread.Sleep(10);
                }
            }
        }

        private static NetworkPacket ToNetworkPacket(DaqPacket packet)
        {
            // Null data becomes an empty array with length 0. The timestamp is the time of
            // conversion on the receive thread.
            var networkPacket = new NetworkPacket
            {
                Data = packet.Data ?? Array.Empty<byte>(),
                Length = (packet.Data?.Length) ?? 0,
                Timestamp = DateTime.UtcNow
            };
            if (!string.IsNullOrWhiteSpace(packet.IpAddress) &&
                IPAddress.TryParse(packet.IpAddress, out var ip))
            {
                // Port 0 is used because only the sender's address is carried. A blank or
                // unparseable address leaves RemoteEndPoint null.
                networkPacket.RemoteEndPoint = new IPEndPoint(ip, 0);
            }

            return networkPacket;
        }

        public void Dispose()
        {
            // Dispose uses the blocking Stop, so it waits for the connector to close.
            Stop();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// A concurrent FIFO bounded both by packet count and by total payload bytes. Interlocked
    /// counters track both so the properties can be read from any thread.
    /// </summary>
    public class PacketQueue
    {
        private readonly ConcurrentQueue<NetworkPacket> _queue;
        private readonly int _maxPackets;
        private readonly int _maxPacketSize;
        private long _totalMemoryUsed;
        private int _packetCount;
        private readonly long _memoryLimit;

        public int Count => Volatile.Read(ref _packetCount);
        public long MemoryUsed => Interlocked.Read(ref _totalMemoryUsed);
        /// <summary>
        /// TryEnqueue undoes any addition that crosses the limit, so this reads true only in the
        /// brief window before that undo.
        /// </summary>
        public bool IsMemoryError => MemoryUsed > _memoryLimit;

        public PacketQueue(int maxPackets = 10000, int maxPacketSize = 1500, long memoryLimitBytes = 1000000000)
        {
            _maxPackets = maxPackets;
            _maxPacketSize = maxPacketSize;
            _memoryLimit = memoryLimitBytes;
            _queue = new ConcurrentQueue<NetworkPacket>();
        }

        public bool TryEnqueue(NetworkPacket packet)
        {
            // The slot is reserved by incrementing first and released if the limit is passed, so
            // concurrent callers cannot push the count past it. With a limit of 10000, the call
            // that raises the count to 10001 undoes its increment and returns false.
            if (Interlocked.Increment(ref _packetCount) > _maxPackets)
            {
                Interlocked.Decrement(ref _packetCount);
                return false;
            }

            var len = packet.Data.Length;
            // Memory is charged as Data.Length, not Length. A rejected packet gives back both its
            // bytes and its reserved slot.
            if (Interlocked.Add(ref _totalMemoryUsed, len) > _memoryLimit)
            {
                Interlocked.Add(ref _totalMemoryUsed, -len);
                Interlocked.Decrement(ref _packetCount);
                return false;
            }

            _queue.Enqueue(packet);
            return true;
        }

        public bool TryDequeue(out NetworkPacket packet)
        {
            if (_queue.TryDequeue(out packet))
            {
                // The release uses Data.Length at dequeue time, so the totals stay balanced only
                // if Data is not replaced while the packet is queued.
                Interlocked.Add(ref _totalMemoryUsed, -packet.Data.Length);
                Interlocked.Decrement(ref _packetCount);
                return true;
            }
            packet = null;
            return false;
        }

        public void Clear()
        {
            while (_queue.TryDequeue(out _)) { }
            // Counters are reset to zero after draining rather than decremented once per packet.
            Interlocked.Exchange(ref _totalMemoryUsed, 0);
            Interlocked.Exchange(ref _packetCount, 0);
        }

        public NetworkPacket CreatePacket(int size)
        {
            // Larger requests are clamped, so with the 1500 default a request for 2000 gives a
            // 1500-byte packet. The packet is not enqueued.
            if (size > _maxPacketSize)
                size = _maxPacketSize;
            
            return new NetworkPacket
            {
                Data = new byte[size],
                Length = size
            };
        }
    }

    public class NetworkPacket
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Length is set independently of Data, and ToNetworkPacket and CreatePacket keep the two
        /// equal.
        /// </summary>
        public int Length { get; set; }
        public IPEndPoint? RemoteEndPoint { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
}
