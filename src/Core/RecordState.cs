/*
 * Non-idle states run from 0x0101 to 0x0107 and skip 0x0105; Idle is zero.
 */
namespace Daq.Library.Core
{
    public enum RecordState
    {
        Idle = 0,
        AwaitingData = 0x0101,
        ReceivingData = 0x0102,
        DataReady = 0x0103,
        AwaitingRetransmit = 0x0104,
        Consumed = 0x0106,
        Discarded = 0x0107
    }
}
