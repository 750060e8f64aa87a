/*
 * Lists five acquisition phases; Idle, as value zero, is the default.
 */
namespace Daq.Library.Controllers
{
    public enum AcquisitionState
    {
        Idle,
        Starting,
        Waiting,
        Running,
        Stopping
    }
}
