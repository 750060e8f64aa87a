namespace Daq.Library.Protocols
{
    /// <summary>
    /// Represents a DAQ retransmit request command (3 bytes).
    /// AcQ can request individual sequence numbers or a sequence range.
    /// </summary>
    public enum DaqRetransmitCommand : byte
    {
        /// <summary>
        /// Retransmit a single packet by sequence number.
        /// </summary>
        Single = 0x03,

        /// <summary>
        /// Retransmit a range of packets.
        /// </summary>
        Range = 0x04
    }
}
