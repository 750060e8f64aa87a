using Seismic.Core;
using SharpPcap;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Daq.Library.Communication
{
    /// <summary>
    /// Mimics the original wpcap receive path while preserving TELTAVAN's queue-driven receive model.
    /// Incoming UDP packets are captured on device port 21235, or the port given, and enqueued for the base connector.
    /// </summary>
    public class WpcapConnector : UdpBaseConnector
    {
        /// <summary>
        /// The default destination port. Capture filter and the arrival handler both match the port
        /// in use, so changing it changes what reaches the receive queue.
        /// </summary>
        private const int UDPReceivePort = 21235;
        private readonly int _receivePort;
        private readonly string? _listenAddress;

        /// <summary>
        /// True when Open() fell back to the plain UDP path because packet capture is not permitted.
        /// </summary>
        public bool PermissionDenied { get; private set; }

        public WpcapConnector() : this(UDPReceivePort, null)
        {
        }

        /// <summary>
        /// A null listen address captures datagrams to every address.
        /// </summary>
        public WpcapConnector(int receivePort, string? listenAddress)
        {
            _receivePort = receivePort;
            _listenAddress = listenAddress;
        }

        /// <summary>
        /// Returns false on every failure path after closing any capture devices, so the caller can
        /// fall back to a plain UDP socket; PermissionDenied tells it why.
        /// </summary>
        public override bool Open()
        {
            // Reset first so a value from an earlier attempt never survives a successful open.
            PermissionDenied = false;

            try
            {
                // Match AcQ 1.2.21 more closely: open every live capture interface, not only Windows pcap devices.
                // SharpPcap maps AcQ's WPCAP path onto the cross-platform live-device list on this port.
                var deviceList = CaptureDeviceList.Instance;
                // An empty interface list is reported as an error rather than a fallback warning,
                // and PermissionDenied stays false.
                if (deviceList.Count == 0)
                {
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Error, "No capture interfaces found for SharpPcap.");
                    base.Close();
                    return false;
                }

                int openedDevices = 0;
                foreach (var device in deviceList)
                {
                    // Interfaces without a MAC address are skipped; if all are skipped the
                    // fallback branch below runs.
                    if (device.MacAddress == null)
                    {
                        continue;
                    }

                    // The handler is attached before StartCapture so no packet arriving right
                    // after capture begins is missed.
                    device.OnPacketArrival += device_OnPacketArrival;
                    // The second argument is the read timeout in milliseconds. DeviceModes.None, because
                    // libpcap refuses the remote-capture modes.
                    device.Open(DeviceModes.None, 10);
                    // The filter is set after Open, since a device must be open before a filter
                    // can be applied.
                    device.Filter = _listenAddress == null ? $"udp dst port {_receivePort}" : $"udp dst port {_receivePort} and dst host {_listenAddress}";
                    device.StartCapture();
                    openedDevices++;
                }

                if (openedDevices == 0)
                {
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Warning, "No compatible capture interfaces were opened. Falling back to UDP socket.");
                    // Some devices may have been opened before the loop ended, so they are stopped
                    // and closed here as well.
                    CloseCaptureDevices();
                    base.Close();
                    return false;
                }

                MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Information, "Pcap ready");
                // The base connector's open result becomes the overall result once capture is
                // running.
                return base.Open();
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown after some devices already started, lands
                // here and tears down all capture devices.
                PermissionDenied = IsPermissionDenied(ex);
                if (PermissionDenied)
                {
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Warning, "Insufficient privileges for packet capture. Falling back to UDP socket. (" + ex.Message + ")");
                }
                else
                {
                    MessageLog.AddMessage(DateTime.UtcNow, LogMessageType.Warning, "SharpPcap open failed. Falling back to UDP socket. (" + ex.Message + ")");
                }
                CloseCaptureDevices();
                base.Close();
                return false;
            }
        }

        public override void Close()
        {
            CloseCaptureDevices();
            base.Close();
        }

        /// <summary>
        /// Packets arrive through the capture callback, so this loop only waits; it wakes once per
        /// second to check for cancellation.
        /// </summary>
        protected override async Task ReceiveTickAsync(CancellationToken cancellationToken)
        {
            // Keep the derived worker alive until the base cancellation token fires.
            while (!cancellationToken.IsCancellationRequested)
            {
                await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs on the capture thread of whichever device received the packet, so AddToReceiveQueue
        /// is called from several threads when more than one interface is open.
        /// </summary>
        private void device_OnPacketArrival(object sender, PacketCapture e)
        {
            var rawPacket = e.GetPacket();
            var packet = PacketDotNet.Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data);
            var udpPacket = packet.Extract<PacketDotNet.UdpPacket>();

            // The port is checked again because the filter may not be applied on every device.
            if (udpPacket != null && udpPacket.DestinationPort == _receivePort)
            {
                // Preserve AcQ's wpcap receive shape: keep UDP payload bytes and DAQ number 0 here.
                var daqPacket = new DaqPacket();
                daqPacket.Data = udpPacket.PayloadData;
                daqPacket.DaqNum = 0;

                // An IP packet is assumed whenever a UDP packet was extracted, since UDP is always
                // carried inside IP.
                var ipPacket = packet.Extract<PacketDotNet.IPPacket>();
                daqPacket.IpAddress = ipPacket.SourceAddress.ToString();

                AddToReceiveQueue(daqPacket);
            }
        }

        /// <summary>
        /// Walks the whole shared device list, not only the devices this connector opened; each
        /// Stop and Close is guarded separately so one failing device does not keep the rest open.
        /// </summary>
        private static void CloseCaptureDevices()
        {
            try
            {
                foreach (var device in CaptureDeviceList.Instance)
                {
                    try
                    {
                        device.StopCapture();
                    }
                    catch
                    {
                    }

                    try
                    {
                        device.Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks typed exceptions first, then falls back to message text, then recurses into inner
        /// exceptions, because capture libraries often wrap the original access error.
        /// </summary>
        private static bool IsPermissionDenied(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
            {
                return true;
            }

            var socketException = ex as SocketException;
            if (socketException != null && socketException.SocketErrorCode == SocketError.AccessDenied)
            {
                return true;
            }

            // Message matching is case-insensitive and covers wording found on both Windows and
            // Unix platforms.
            var message = ex.Message ?? string.Empty;
            if (message.IndexOf("permission denied", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("operation not permitted", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return ex.InnerException != null && IsPermissionDenied(ex.InnerException);
        }
    }
}
