using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Seismic.Core;

namespace Daq.Library.Communication
{
    // Receives DAQ packets relayed by Daq.Broker over a local TCP connection. Spawns the broker child process on demand if it is not already running; Close() does not stop it.
    public class LocalFanoutConnector : UdpBaseConnector
    {
        private const int ConnectRetryAttempts = 10;
        private const int ConnectRetryDelayMs = 200;
        private const int ReconnectDelayMs = 1000;

        private readonly int _brokerUdpPort;
        private readonly int _brokerTcpPort;
        private readonly string _brokerExecutablePathOverride;

        private bool _brokerSpawned;
        private TcpClient _tcpClient;
        private NetworkStream _stream;

        public LocalFanoutConnector() : this(BrokerProtocol.UdpListenPort, BrokerProtocol.BrokerTcpPort, null) { }

        // Overridable broker ports and executable path, for the receive port NetworkController is given and for integration tests, which run concurrently with real acquisition on the default broker port.
        internal LocalFanoutConnector(int brokerUdpPort, int brokerTcpPort, string brokerExecutablePathOverride)
        {
            _brokerUdpPort = brokerUdpPort;
            _brokerTcpPort = brokerTcpPort;
            _brokerExecutablePathOverride = brokerExecutablePathOverride;
        }

        // True once the broker fails the handshake version check; cleared on the next Open().
        public bool VersionMismatch { get; private set; }

        public override async Task<bool> OpenAsync()
        {
            LastErrorMessage = null;
            VersionMismatch = false;
            if (!await EnsureConnectedAsync(CancellationToken.None).ConfigureAwait(false))
                return false;
            return base.Open();
        }

        [Obsolete("Use OpenAsync() instead.")]
        public override bool Open() => OpenAsync().GetAwaiter().GetResult();

        public override void Close()
        {
            base.Close();
            _stream?.Dispose();
            _stream = null;
            _tcpClient?.Close();
            _tcpClient = null;
        }

        protected override async Task ReceiveTickAsync(CancellationToken cancellationToken)
        {
            // One buffer serves every frame header; each frame's payload gets its own array
            // because the queued packet keeps it.
            var header = new byte[BrokerProtocol.FrameHeaderLength];
            while (!cancellationToken.IsCancellationRequested)
            {
                // A null stream means no broker connection; reconnecting happens inside the loop
                // so a broker restart doesn't end receiving.
                if (_stream == null)
                {
                    if (!await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Waiting between failed reconnect rounds keeps a missing broker from
                        // being retried in a tight loop.
                        await DelayAsync(ReconnectDelayMs, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                }

                try
                {
                    // Each frame is a 6-byte header giving payload length and source IPv4 address,
                    // then exactly that many payload bytes.
                    await ReadExactAsync(_stream, header, cancellationToken).ConfigureAwait(false);
                    var (payloadLength, sourceIPv4) = BrokerProtocol.DecodeFrameHeader(header);

                    // The header sets the payload length, so a length of zero queues an empty
                    // packet.
                    var payload = new byte[payloadLength];
                    await ReadExactAsync(_stream, payload, cancellationToken).ConfigureAwait(false);

                    AddToReceiveQueue(new DaqPacket
                    {
                        Data = payload,
                        DaqNum = 0,
                        IpAddress = new IPAddress(sourceIPv4).ToString()
                    });
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Alarm, "Daq.Broker connection lost; reconnecting. (" + ex.Message + ")");
                    // Dropping the stream tells the loop's next pass to reconnect.
                    _stream?.Dispose();
                    _stream = null;
                    _tcpClient?.Close();
                    _tcpClient = null;
                    // Allow the broker to be spawned again if it is no longer running.
                    _brokerSpawned = false;
                    await DelayAsync(ReconnectDelayMs, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Makes sure there is a live TCP connection to the broker, spawning it on demand if it is not already running. Returns once connected, or once every connect attempt has been exhausted without success.
        /// </summary>
        private async Task<bool> EnsureConnectedAsync(CancellationToken cancellationToken)
        {
            if (_stream != null)
                return true;

            // Clearing the flag first means it only reports a mismatch from this round of
            // attempts.
            VersionMismatch = false;

            // With 10 attempts 200 ms apart, a broker that is slow to start gets about two seconds
            // plus connect time.
            for (var attempt = 0; attempt < ConnectRetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (await TryConnectAsync(cancellationToken).ConfigureAwait(false))
                    return true;

                // A running broker failing the version handshake cannot be fixed by further connect attempts; surface it now instead of timing out with the generic error below.
                if (VersionMismatch)
                    return false;

                // The broker is spawned only after the first failed connect, so a broker that is
                // already running is reused; it is spawned at most once per round.
                if (!_brokerSpawned)
                    _brokerSpawned = SpawnBroker();

                await DelayAsync(ConnectRetryDelayMs, cancellationToken).ConfigureAwait(false);
            }

            LastErrorMessage = "Could not connect to Daq.Broker.";
            return false;
        }

        private async Task<bool> TryConnectAsync(CancellationToken cancellationToken)
        {
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                // Closing the client on cancellation aborts a pending ConnectAsync, which ignores
                // the token.
                using (cancellationToken.Register(() => client.Close()))
                {
                    await client.ConnectAsync(IPAddress.Loopback, _brokerTcpPort).ConfigureAwait(false);
                }

                // Cancellation may close the socket just as the connect completes; this check
                // stops that socket from being used.
                cancellationToken.ThrowIfCancellationRequested();

                var stream = client.GetStream();

                // Handshake before the connection is exposed to the receive loop, so a version check failure never leaks a half-baked connection.
                var handshake = new byte[BrokerProtocol.HandshakeLength];
                // The broker sends a 5-byte handshake first; the connection is used only if that
                // handshake validates.
                await ReadExactAsync(stream, handshake, cancellationToken).ConfigureAwait(false);
                if (!BrokerProtocol.TryValidateHandshake(handshake, out var validationError))
                {
                    VersionMismatch = true;
                    LastErrorMessage = validationError;
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Error, validationError ?? "Daq.Broker handshake failed.");
                    client.Close();
                    return false;
                }

                // Assign to the fields the receive loop actually reads. Disposing the broken connection is the receive loop's job, not this method's.
                _tcpClient = client;
                _stream = stream;
                return true;
            }
            catch (SocketException)
            {
                client?.Close();
                // When the token is cancelled, this rethrows as cancellation; otherwise the
                // failure counts as one failed attempt.
                cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
            catch (IOException)
            {
                client?.Close();
                cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
            catch (ObjectDisposedException)
            {
                // The cancellation-registry callback closed the socket mid-connect.
                client?.Close();
                cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancelled after the connect, for example during the handshake read.
                client?.Close();
                throw;
            }
        }

        // Never waits for the broker to be reachable before returning.
        private bool SpawnBroker()
        {
            try
            {
                var brokerExecutablePath = _brokerExecutablePathOverride ?? DefaultBrokerExecutablePath();

                // A missing executable returns false, so the next attempt in the round tries
                // spawning again.
                if (!File.Exists(brokerExecutablePath))
                {
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Alarm, "Daq.Broker executable not found at " + brokerExecutablePath + ".");
                    return false;
                }

                // Broker output goes to one shared file in the temp directory, appended across
                // runs.
                var logPath = Path.Combine(Path.GetTempPath(), "daq-broker.log");

                var startInfo = new ProcessStartInfo
                {
                    FileName = brokerExecutablePath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // The broker learns its ports from the environment, so test instances on other
                // ports don't clash with the default broker.
                startInfo.Environment["DAQ_BROKER_UDP_PORT"] = _brokerUdpPort.ToString();
                startInfo.Environment["DAQ_BROKER_TCP_PORT"] = _brokerTcpPort.ToString();

                var process = new Process { StartInfo = startInfo };
                process.OutputDataReceived += (_, e) => AppendLog(logPath, e.Data);
                process.ErrorDataReceived += (_, e) => AppendLog(logPath, e.Data);
                process.Start();
                // Output is read asynchronously so the broker never blocks on full redirected
                // pipes.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                return true;
            }
            catch (Exception ex)
            {
                MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Alarm, "Failed to spawn Daq.Broker. (" + ex.Message + ")");
                return false;
            }
        }

        private static string DefaultBrokerExecutablePath()
        {
            var executableName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Daq.Broker.exe" : "Daq.Broker";
            return Path.Combine(AppContext.BaseDirectory, "Daq.Broker", executableName);
        }

        private static void AppendLog(string path, string line)
        {
            // line is null when the process's output stream closes.
            if (line == null) return;

            try
            {
                // Output and error callbacks can run at the same time; a failed write just loses
                // that line.
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // Best-effort logging.
            }
        }

        private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var bytesRead = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                // A zero-byte read means the broker closed the connection; throwing sends the
                // receive loop into reconnect.
                if (bytesRead == 0)
                    throw new IOException("Daq.Broker connection closed.");
                offset += bytesRead;
            }
        }
    }
}
