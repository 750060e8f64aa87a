/*
 * Three stages of a record transfer; Started, zero, is default.
 */
namespace Daq.Library.Controllers
{
    public enum RecordTransferStage
    {
        Started,
        Completed,
        Failed
    }
}
