// Stand-in for the unpublished Seismic.Core library: only the members that Daq.Library calls.
using System;

namespace Seismic.Core
{
    /// <summary>
    /// A point in time in UTC.
    /// </summary>
    public readonly struct HighPrecisionDateTime
    {
        private readonly DateTime _utc;

        private HighPrecisionDateTime(DateTime utc)
        {
            _utc = utc;
        }

        public static HighPrecisionDateTime UtcNow => new HighPrecisionDateTime(DateTime.UtcNow);

        public override string ToString() => _utc.ToString("O");
    }
}
