using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Daq.Library.Core;

namespace Daq.Library.Controllers;

/// <summary>
/// Represents a DAQ device instance tracked by the pipeline.
/// </summary>
public class DaqDevice
{
    private readonly List<DaqRecord> _recordList = new();
    private readonly Dictionary<uint, DaqRecord> _recordsByNumber = new();
    private readonly List<DaqRecord> _deletedList = new();
    private readonly Queue<uint> _retransmitQueue = new();
    private readonly HashSet<uint> _pendingRetransmitRecords = new();
    /// <summary>
    /// -1 means no retransmit is being timed, so IncrementTimeouts leaves it alone until a request
    /// resets it to 0.
    /// </summary>
    private int _retransmitTimeoutTicks = -1;
    private int _retransmitIntervalTicks;
    private int _maxRetransmitAttempts = 20;
    private string _netmask = string.Empty;
    private string _gateway = string.Empty;
    private readonly object _statusMessageLock = new();

    /// <summary>
    /// Unique device number assigned by the DAQ hardware or manager.
    /// </summary>
    public uint DeviceNumber { get; set; }

    // Track latest status from the device
    private Protocols.DaqStatusCode _latestStatus;
    private string _statusMessage = string.Empty;
    
    /// <summary>
    /// Last known IP address for this device.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// Hardware version high byte returned by the device.
    /// </summary>
    public byte HardwareVersionHi { get; set; }

    /// <summary>
    /// Hardware version low byte returned by the device.
    /// </summary>
    public byte HardwareVersionLo { get; set; }

    /// <summary>
    /// Hardware build date value (device-specific format).
    /// </summary>
    public uint HardwareDate { get; set; }

    /// <summary>
    /// Network mask where present.
    /// </summary>
    public string Netmask
    {
        get => _netmask;
        set => _netmask = value;
    }

    /// <summary>
    /// Default gateway where present.
    /// </summary>
    public string Gateway
    {
        get => _gateway;
        set => _gateway = value;
    }

    /// <summary>
    /// Whether the device should automatically configure its IP.
    /// </summary>
    private bool _autoIp = true;
    public bool AutoIp
    {
        get => _autoIp;
        set => _autoIp = value;
    }

    /// <summary>
    /// Whether monitoring is enabled on the device.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Whether the device has responded recently.
    /// </summary>
    public bool Online { get; set; }

    /// <summary>
    /// Consumer counter for record processing timeouts.
    /// </summary>
    public int RecordTimeout { get; set; }

    /// <summary>
    /// Consumer counter for async receive idle state.
    /// </summary>
    public int ReceiveTimeout { get; set; }

    /// <summary>
    /// Static device configuration fields.
    /// </summary>
    public DaqDeviceConfig Config { get; set; } = new();

    /// <summary>
    /// Number of configured channels.
    /// </summary>
    public int ChannelCount { get; set; }

    /// <summary>
    /// Track files that have been written for this device.
    /// </summary>
    public List<string> FileList { get; } = new();

    public DaqDevice(uint deviceNumber)
    {
        DeviceNumber = deviceNumber;
        // Both counters start high so a new device reads as idle until it actually receives
        // something.
        ReceiveTimeout = 999;
        RecordTimeout = 999;
    }

    public void SetRetransmitIntervalTicks(int intervalTicks)
    {
        _retransmitIntervalTicks = intervalTicks;
    }

    public void SetMaxRetransmitAttempts(int maxAttempts)
    {
        // Clamped so at least one attempt is always allowed; 0 or a negative value becomes 1.
        _maxRetransmitAttempts = Math.Max(1, maxAttempts);
    }

    public void AddRecord(DaqRecord record)
    {
        lock (_recordList)
        {
            // A record with the same number replaces the old one, and the old one's handler is
            // detached so it can no longer queue retransmits.
            if (_recordsByNumber.TryGetValue(record.RecordNumber, out var existingRecord))
            {
                existingRecord.RetransmitNeeded -= OnRecordRetransmitNeeded;
                _recordList.Remove(existingRecord);
            }

            _recordList.Add(record);
            _recordsByNumber[record.RecordNumber] = record;
        }

        // Any added record counts as activity, restarting the record timeout count at 0.
        ResetRecordTimeout();
    }

    /// <summary>
    /// Kept separate from AddRecord, so a record only raises retransmit requests here once this has
    /// been called for it.
    /// </summary>
    public void AttachRecordRetransmitHandler(DaqRecord record)
    {
        record.RetransmitNeeded += OnRecordRetransmitNeeded;
    }

    /// <summary>
    /// Check if we're actively receiving any records.
    /// </summary>
    public bool IsReceiving
    {
        get
        {
            lock (_recordList)
            {
                return _recordList.Any(r => r.State == RecordState.ReceivingData);
            }
        }
    }

    public Protocols.DaqStatusCode LatestStatus
    {
        get
        {
            lock (_statusMessageLock)
            {
                return _latestStatus;
            }
        }
    }

    public string StatusMessage
    {
        get
        {
            lock (_statusMessageLock)
            {
                return _statusMessage;
            }
        }
    }

    public void SetStatus(Protocols.DaqStatusCode status, string message)
    {
        lock (_statusMessageLock)
        {
            _latestStatus = status;
            _statusMessage = message;
        }
    }

    public DaqRecord? FindRecord(uint recordNumber)
    {
        lock (_recordList)
        {
            return _recordsByNumber.TryGetValue(recordNumber, out var record) ? record : null;
        }
    }

    public DaqRecord? GetRecord(int index)
    {
        lock (_recordList)
        {
            if (index >= 0 && index < _recordList.Count)
                return _recordList[index];
        }

        return null;
    }

    public int GetRecordCount()
    {
        lock (_recordList)
            return _recordList.Count;
    }

    /// <summary>
    /// Track whether there is at least one complete record waiting for
    /// consumption in the device queue.
    /// </summary>
    public bool HasReadyRecord()
    {
        lock (_recordList)
        {
            return _recordList.Any(r => r.IsReadyForConsumption);
        }
    }

    /// <summary>
    /// Backward-compatible helper for older code paths.
    /// </summary>
    public bool HasFinishedRecord() => HasReadyRecord();

    /// <summary>
    /// Returns all records that are finished and haven't been consumed yet.
    /// </summary>
    public List<DaqRecord> ConsumeReadyRecords()
    {
        var finished = new List<DaqRecord>();
        lock (_recordList)
        {
            // Walks from the end, so the returned list is newest first; records stay in the list
            // marked Consumed until CleanupOldRecords trims them.
            for (int i = _recordList.Count - 1; i >= 0; i--)
            {
                if (_recordList[i].IsReadyForConsumption)
                {
                    finished.Add(_recordList[i]);
                    _recordList[i].State = RecordState.Consumed;
                }
            }
        }
        return finished;
    }

    /// <summary>
    /// Backward-compatible helper for old caller names.
    /// </summary>
    public List<DaqRecord> GetFinishedRecords() => ConsumeReadyRecords();

    /// <summary>
    /// Remove processed records from the queue to prevent memory growth.
    /// </summary>
    public void CleanupOldRecords(int maxRecords = 100)
    {
        lock (_recordList)
        {
            // Drops the oldest entries first; e.g. with 105 records and maxRecords 100, the first
            // five are discarded and moved to the deleted list.
            while (_recordList.Count > maxRecords)
            {
                var rec = _recordList[0];
                rec.RetransmitNeeded -= OnRecordRetransmitNeeded;
                rec.State = RecordState.Discarded;
                _recordsByNumber.Remove(rec.RecordNumber);
                _deletedList.Add(rec);
                _recordList.RemoveAt(0);
                // The deleted list keeps at most the 50 most recently discarded records.
                if (_deletedList.Count > 50)
                    _deletedList.RemoveAt(0);
            }
        }
    }

    public void QueueRetransmit(uint recordNumber)
    {
        lock (_retransmitQueue)
        {
            // Duplicates are skipped, so a record number sits in the queue at most once; Contains
            // is a linear scan.
            if (!_retransmitQueue.Contains(recordNumber))
                _retransmitQueue.Enqueue(recordNumber);
        }
    }

    public int GetRetransmitTimeoutTicks()
    {
        return _retransmitTimeoutTicks;
    }

    public int MaxRetransmitAttempts => _maxRetransmitAttempts;

    public uint? GetNextRetransmit()
    {
        lock (_retransmitQueue)
        {
            if (_retransmitQueue.Count > 0)
                return _retransmitQueue.Dequeue();
        }
        return null;
    }

    public bool HasPendingRetransmits()
    {
        lock (_retransmitQueue)
        {
            return _retransmitQueue.Count > 0;
        }
    }

    public void ResetRecordTimeout()
    {
        RecordTimeout = 0;
    }

    public void ResetReceiveTimeout()
    {
        ReceiveTimeout = 0;
    }

    public void IncrementTimeouts()
    {
        RecordTimeout++;
        ReceiveTimeout++;
        // Only counts while a retransmit is being timed, i.e. after one has been requested or
        // reset.
        if (_retransmitTimeoutTicks >= 0)
            _retransmitTimeoutTicks++;
    }

    public void Clear()
    {
        lock (_recordList)
        {
            foreach (var record in _recordList)
                record.RetransmitNeeded -= OnRecordRetransmitNeeded;

            _recordList.Clear();
            _recordsByNumber.Clear();
        }

        lock (_retransmitQueue)
        {
            _retransmitQueue.Clear();
        }

        lock (_pendingRetransmitRecords)
        {
            _pendingRetransmitRecords.Clear();
            _retransmitTimeoutTicks = -1;
        }
    }

    public void ResetRetransmitTimeout()
    {
        _retransmitTimeoutTicks = 0;
    }

    /// <summary>
    /// Returns all records currently tracked by this device.
    /// </summary>
    public IEnumerable<DaqRecord> GetActiveRecords()
    {
        lock (_recordList)
        {
            return _recordList.ToList();
        }
    }

    private void OnRecordRetransmitNeeded(object? sender, DaqRetransmitNeededEventArgs e)
    {
        lock (_pendingRetransmitRecords)
        {
            // Throttle: while one request is outstanding and fewer than the interval ticks have
            // passed, further requests are dropped, not queued. An interval of 0 or less disables
            // the throttle.
            if (_pendingRetransmitRecords.Count > 0 &&
                _retransmitIntervalTicks > 0 &&
                _retransmitTimeoutTicks < _retransmitIntervalTicks)
            {
                return;
            }

            // Only the latest requested record is remembered, and timing restarts from 0 for it.
            _pendingRetransmitRecords.Clear();
            _pendingRetransmitRecords.Add(e.RecordNumber);
            _retransmitTimeoutTicks = 0;
        }

        QueueRetransmit(e.RecordNumber);
    }

    public void ClearFileList()
    {
        FileList.Clear();
    }

    public void AddFile(string fileName)
    {
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            FileList.Add(fileName);
        }
    }

    public void Stop()
    {
        lock (_recordList)
        {
            // Records already holding data in memory keep their state; only those without data are
            // discarded.
            foreach (var record in _recordList.Where(r => !r.HasDataInMemory))
            {
                record.State = RecordState.Discarded;
            }
        }

        RecordTimeout = 0;
        ReceiveTimeout = 0;
    }
}
