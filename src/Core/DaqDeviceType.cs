namespace Daq.Library.Core
{
    /// <summary>
    /// AcQ-style device type identifiers used for protocol feature gating and UI behavior.
    /// </summary>
    public enum DaqDeviceType
    {
        /// <summary>
        /// The numeric values identify device types, so existing values must stay as they are.
        /// </summary>
        Sigma = 0,
        Wdc = 1,
        Tdma = 2,
        Force3 = 3,
        Bb3 = 4,
        SignatureRecorder = 5,
        Vphd = 6
    }
}
