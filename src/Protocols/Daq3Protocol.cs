namespace Daq.Library.Protocols
{
    /// <summary>
    /// Decoding of fields in DAQ3 replies.
    /// </summary>
    public static class Daq3Protocol
    {
        /// <summary>
        /// The record-state byte of a RcvStatus reply as its status code; a value with no named
        /// member keeps its number.
        /// </summary>
        public static DaqStatusCode DecodeRcvStatusRecordState(byte recordState) => (DaqStatusCode)recordState;
    }
}
