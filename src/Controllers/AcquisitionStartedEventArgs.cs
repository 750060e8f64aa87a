using System;
using System.Collections.Generic;

namespace Daq.Library.Controllers
{
    /// <summary>
    /// Event data raised for acquisition start requests and actual device acquisition start detection.
    /// </summary>
    public sealed class AcquisitionStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Init-only, so the values are fixed once the event data is built and handlers cannot
        /// change what other handlers see.
        /// </summary>
        public uint StartFfid { get; init; }
        public uint FfidIncrement { get; init; }
        public uint SampleRateSps { get; init; }
        public uint Samples { get; init; }
        /// <summary>
        /// Defaults to an empty list, never null, so handlers can enumerate it without a check.
        /// </summary>
        public List<uint> EnabledDeviceOrder { get; init; } = new();
    }
}
