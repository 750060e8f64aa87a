/*
 * Nine fix-quality levels numbered 0 to 8; Invalid, zero, is the default.
 */
namespace Daq.Library.Gps
{
    public enum GpsQuality
    {
        Invalid = 0,
        GpsFix = 1,
        DifferentialGpsFix = 2,
        PpsFix = 3,
        RealTimeKinematic = 4,
        FloatRtk = 5,
        Estimated = 6,
        ManualInput = 7,
        Simulation = 8
    }
}
