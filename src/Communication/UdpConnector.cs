/*
 * Receives DAQ datagrams on a UDP port, 21235 by default and optionally bound to one local
 * address, and queues each one as a DaqPacket tagged with the sender's IP; sending comes from the
 * base class. Open binds the receive socket before the base creates the send socket. If Open
 * fails, both sockets are left closed and LastErrorMessage is set. The receive loop runs until
 * cancellation: socket errors during shutdown end it, and any other error pauses it for a second
 * before it retries.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Seismic.Core;

namespace Daq.Library.Communication
{
    public class UdpConnector : UdpBaseConnector
    {
        private const int UDPReceivePort = 21235;
        private readonly int _receivePort;
        /// <summary>
        /// Null binds to every local address; otherwise the value must parse as an IP address, and
        /// a string that does not parse makes Open fail through its general catch.
        /// </summary>
        private readonly string? _listenAddress;
        private UdpClient ReceiveUdpClient;
        public UdpConnector() : this(UDPReceivePort, null) { }

        /// <summary>
        /// A null listen address receives on every local address.
        /// </summary>
        public UdpConnector(int receivePort, string? listenAddress) : base()
        {
            _receivePort = receivePort;
            _listenAddress = listenAddress;
        }

        public override bool Open()
        {
            try
            {
                ReceiveUdpClient = new UdpClient(new IPEndPoint(_listenAddress == null ? IPAddress.Any : IPAddress.Parse(_listenAddress), _receivePort));
                ReceiveUdpClient.EnableBroadcast = true;
                LastErrorMessage = null;
                MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Normal, "UDP socket ready");
                return base.Open();
            }
            catch (SocketException ex)
            {
                // AddressAlreadyInUse gets its own message naming the port; other socket errors
                // include the exception text.
                LastErrorMessage = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? string.Format("Cannot open UDP socket on port {0} because it is already in use by another application.", _receivePort)
                    : string.Format("Cannot open UDP socket on port {0}: {1}", _receivePort, ex.Message);
                MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Error, LastErrorMessage);
                ReceiveUdpClient?.Close();
                ReceiveUdpClient = null;
                base.Close();
                return false;
            }
            catch (Exception ex)
            {
                LastErrorMessage = string.Format("Cannot open UDP socket on port {0}: {1}", _receivePort, ex.Message);
                MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Error, LastErrorMessage);
                ReceiveUdpClient?.Close();
                ReceiveUdpClient = null;
                base.Close();
                return false;
            }
        }

        public override void Close()
        {
            // Closing the socket first ends a pending ReceiveAsync, which takes no cancellation
            // token.
            ReceiveUdpClient?.Close(); ReceiveUdpClient = null;
            base.Close();
        }

        protected override async Task ReceiveTickAsync(CancellationToken cancellationToken)
        {
            // With no bound socket, after a failed Open or none at all, the loop ends at once.
            if (ReceiveUdpClient == null)
                return;

            while(!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult result = await ReceiveUdpClient.ReceiveAsync().ConfigureAwait(false);
                    byte[] datagram = result.Buffer;
                    // Datagrams of zero or one byte are dropped.
                    if (datagram.Length > 1)
                    {
                        DaqPacket packet = new DaqPacket();
                        packet.Data = datagram;
                        packet.DaqNum = 0;
                        packet.IpAddress = result.RemoteEndPoint.Address.ToString();
                        AddToReceiveQueue(packet);
                    }
                }
                catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
                {
                    // Closing the socket during shutdown surfaces as ObjectDisposedException or
                    // SocketException; these end the loop only when cancellation has been
                    // requested.
                    break;
                }
                catch (SocketException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception)
                {
                    // Any other failure, including a socket error while not cancelling, waits a
                    // second and then keeps receiving.
                    await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

}
