namespace Daq.Library.Models
{
    /// <summary>
    /// Trigger type for recording.
    /// </summary>
    public enum TriggerType
    {
        Auto = 0,        // Automatic triggering (STA/LTA)
        Timebreak = 1,   // External timebreak input
        InputChannel = 2,// Specific input channel (hammer)
        GPSTime = 3,     // GPS time-based trigger
        AuxInput = 4,    // Auxiliary input trigger
        /// <summary>
        /// Value 5 is left unused, so Message is 6, not 5.
        /// </summary>
        Message = 6      // Message trigger (DAQ_COMMAND_TRIGGERED)
    }

    /// <summary>
    /// Edge type for timebreak triggers.
    /// </summary>
    public enum TriggerEdgeType
    {
        Negative = 0,
        Positive = 1
    }
}
