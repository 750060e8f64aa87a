using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

using Seismic.Core;

namespace Daq.Library.Communication
{
    public class UdpBaseConnector : BaseConnector
    {
        private const int UDPSendPort = 21234;
        /// <summary>
        /// Null until Open and again after Close; the send loop idles while it is null.
        /// </summary>
        private UdpClient SendUdpClient;
        public UdpBaseConnector() : base() { }

        public override bool Open()
        {
            SendUdpClient = new UdpClient();
            SendUdpClient.EnableBroadcast = true;
            return base.Open();
        }

        public override void Close()
        {
            base.Close();
            SendUdpClient?.Close(); SendUdpClient = null;
        }

        protected override async Task SendTickAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (SendUdpClient != null)
                {
                    // Drains every queued packet before the 1 ms pause, so a burst goes out back
                    // to back.
                    while (!cancellationToken.IsCancellationRequested && GetFromSendQueue(out var sendPacket) > 0)
                    {
                        if (sendPacket != null)
                        {
                            try
                            {
                                // Packets of zero or one byte are dropped without sending,
                                // matching the length filter on the receive side in UdpConnector.
                                if (sendPacket.Data.Length > 1)
                                {
                                    string dest_ip = sendPacket.IpAddress;

                                    if (dest_ip == "255.255.255.255")
                                    {
                                        await SendBroadcastAsync(sendPacket).ConfigureAwait(false);
                                        continue;
                                    }
                                    else
                                    {
                                        // Any other address is parsed as a unicast IP; a parse or
                                        // send error drops only that packet and the loop moves on.
                                        IPEndPoint destIpEndPoint = new IPEndPoint(IPAddress.Parse(dest_ip), UDPSendPort);
                                        await SendUdpClient.SendAsync(sendPacket.Data, sendPacket.Data.Length, destIpEndPoint).ConfigureAwait(false);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    await DelayAsync(1, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await DelayAsync(1, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Computes each interface's subnet broadcast address and sends one copy per qualifying
        /// IPv4 address, so a host on two subnets sends two copies.
        /// </summary>
        private async Task SendBroadcastAsync(DaqPacket sendPacket)
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            bool sent = false;

            foreach (NetworkInterface ni in interfaces)
            {
                if (ni.Supports(NetworkInterfaceComponent.IPv4) && ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    try
                    {
                        IPInterfaceProperties ipProps = ni.GetIPProperties();
                        foreach (UnicastIPAddressInformation addr in ipProps.UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == AddressFamily.InterNetwork && addr.IPv4Mask != null && !IPAddress.IsLoopback(addr.Address))
                            {
                                uint ipAddr = BitConverter.ToUInt32(addr.Address.GetAddressBytes(), 0);
                                uint maskAddr = BitConverter.ToUInt32(addr.IPv4Mask.GetAddressBytes(), 0);
                                uint broadcastAddr = ipAddr | ~maskAddr;
                                var broadcastIp = new IPAddress(BitConverter.GetBytes(broadcastAddr));
                                IPEndPoint destIpEndPoint = new IPEndPoint(broadcastIp, UDPSendPort);
                                if (SendUdpClient != null)
                                {
                                    await SendUdpClient.SendAsync(sendPacket.Data, sendPacket.Data.Length, destIpEndPoint).ConfigureAwait(false);
                                    sent = true;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            
            if (!sent)
            {
                IPEndPoint destIpEndPoint = new IPEndPoint(IPAddress.Broadcast, UDPSendPort);
                if (SendUdpClient != null)
                {
                    await SendUdpClient.SendAsync(sendPacket.Data, sendPacket.Data.Length, destIpEndPoint).ConfigureAwait(false);
                }
            }
        }
    }

}
