using System;
using System.Collections.Generic;
using Daq.Library.Core;

namespace Daq.Library.Controllers;

/// <summary>
/// Event data for a record that is missing packets after its end of data was reported.
/// </summary>
public sealed class DaqRetransmitNeededEventArgs : EventArgs
{
    public uint RecordNumber { get; init; }
}

/// <summary>
/// One record of a device, collected from the data packets whose sequence numbers run from the
/// first to the last one that its DataStart reported.
/// </summary>
public class DaqRecord
{
    private readonly object _lock = new();
    private readonly Dictionary<uint, byte[]> _packets = new();
    private readonly uint _firstSequence;
    private readonly uint _lastSequence;

    public DaqRecord(uint recordNumber, uint firstSequence, uint lastSequence)
    {
        RecordNumber = recordNumber;
        _firstSequence = firstSequence;
        _lastSequence = lastSequence;
    }

    public event EventHandler<DaqRetransmitNeededEventArgs>? RetransmitNeeded;

    public uint RecordNumber { get; }

    public RecordState State { get; set; } = RecordState.AwaitingData;

    public bool HasDataInMemory
    {
        get
        {
            lock (_lock)
            {
                return _packets.Count > 0;
            }
        }
    }

    public bool IsReadyForConsumption => State == RecordState.DataReady;

    /// <summary>
    /// Stores a data packet; the record is DataReady once every sequence is held.
    /// </summary>
    public void AddPacket(uint sequence, byte[] data)
    {
        lock (_lock)
        {
            _packets[sequence] = data;
            State = IsComplete() ? RecordState.DataReady : RecordState.ReceivingData;
        }
    }

    /// <summary>
    /// Marks the end of data; with sequences still missing, the record awaits a retransmit and
    /// raises RetransmitNeeded.
    /// </summary>
    public void EndOfData()
    {
        lock (_lock)
        {
            if (IsComplete())
            {
                return;
            }

            State = RecordState.AwaitingRetransmit;
        }

        RetransmitNeeded?.Invoke(this, new DaqRetransmitNeededEventArgs { RecordNumber = RecordNumber });
    }

    private bool IsComplete() => _packets.Count == (long)_lastSequence - _firstSequence + 1;
}
