namespace Daq.Library.Protocols
{
    /// <summary>
    /// AcQ-style DAQ device status codes returned by GetStatus (0x49).
    /// </summary>
    public enum DaqStatusCode : ushort
    {
        /// <summary>
        /// Value 1 is not defined; any status outside these values does not map to a named member.
        /// </summary>
        Idle = 0,
        Triggered = 2,
        AdcReceiving = 3,
        Complete = 4,
        WaitingTrigger = 5,
        WaitingPrestart = 6,
        Error = 255
    }
}
