using System;

namespace Daq.Library.Communication;

/// <summary>
/// Container for a DAQ pipeline traffic body.
/// </summary>
public class DaqPacket
{
    /// <summary>
    /// Gets or sets the device number for this packet when known.
    /// </summary>
    public uint DaqNum { get; set; }

    /// <summary>
    /// Gets or sets IP address of the sender for packets received from a device.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the packet payload.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
