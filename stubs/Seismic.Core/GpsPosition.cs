// Stand-in for the unpublished Seismic.Core library: only the members that Daq.Library calls.
namespace Seismic.Core
{
    /// <summary>
    /// One GPS fix in decimal degrees, with altitude in metres.
    /// </summary>
    public class GpsPosition
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public bool IsValid { get; set; }
    }
}
