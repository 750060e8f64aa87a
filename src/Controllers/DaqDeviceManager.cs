using System;
using System.Collections.Generic;
using System.Linq;

namespace Daq.Library.Controllers;

/// <summary>
/// Singleton collection of known DAQ devices.
/// </summary>
public class DaqDeviceManager
{
    private static readonly object _lock = new();
    private static DaqDeviceManager? _instance;
    private readonly List<DaqDevice> _devices = new();
    private readonly object _devicesLock = new();

    /// <summary>
    /// Singleton instance.
    /// </summary>
    public static DaqDeviceManager Instance
    {
        get
        {
            // Unlocked check first; the lock and ??= make sure only one manager is created when
            // first callers race.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new DaqDeviceManager();
                }
            }
            return _instance;
        }
    }

    private DaqDeviceManager()
    {
    }

    /// <summary>
    /// Find a device by device number or create one if requested.
    /// </summary>
    public DaqDevice? GetDeviceByNumber(uint deviceNumber, bool createIfMissing = false)
    {
        lock (_devicesLock)
        {
            // Linear search; with createIfMissing the lookup and insert happen under one lock, so
            // two callers cannot add the same number twice.
            var device = _devices.FirstOrDefault(d => d.DeviceNumber == deviceNumber);
            if (device == null && createIfMissing)
            {
                device = new DaqDevice(deviceNumber);
                _devices.Add(device);
            }
            return device;
        }
    }

    /// <summary>
    /// Find a device by last known IP address.
    /// </summary>
    public DaqDevice? GetDeviceByIp(string ipAddress)
    {
        lock (_devicesLock)
        {
            // Matches on the last known address; when devices share an address, the first in the
            // current order wins.
            return _devices.FirstOrDefault(d =>
                d.IpAddress.Equals(ipAddress, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Find a device by zero-based collection index.
    /// </summary>
    public DaqDevice? GetDeviceByIndex(int index)
    {
        lock (_devicesLock)
        {
            if (index >= 0 && index < _devices.Count)
                return _devices[index];
        }
        return null;
    }

    /// <summary>
    /// Returns all tracked devices.
    /// </summary>
    public List<DaqDevice> GetAllDevices()
    {
        lock (_devicesLock)
        {
            // Returns a copy so callers can iterate while the collection changes; the devices
            // themselves are shared.
            return new List<DaqDevice>(_devices);
        }
    }

    /// <summary>
    /// Get current device count.
    /// </summary>
    public int GetCount()
    {
        lock (_devicesLock)
        {
            return _devices.Count;
        }
    }

    /// <summary>
    /// Returns devices with <see cref="DaqDevice.Enabled"/> set to true.
    /// </summary>
    public List<DaqDevice> GetEnabledDevices()
    {
        lock (_devicesLock)
        {
            return _devices.Where(d => d.Enabled).ToList();
        }
    }

    /// <summary>
    /// Returns devices currently online.
    /// </summary>
    public List<DaqDevice> GetOnlineDevices()
    {
        lock (_devicesLock)
        {
            return _devices.Where(d => d.Online).ToList();
        }
    }

    /// <summary>
    /// Returns true when the device was removed.
    /// </summary>
    public bool RemoveDevice(uint deviceNumber)
    {
        lock (_devicesLock)
        {
            var device = _devices.FirstOrDefault(d => d.DeviceNumber == deviceNumber);
            if (device != null)
            {
                _devices.Remove(device);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes all tracked devices.
    /// </summary>
    public void Clear()
    {
        lock (_devicesLock)
        {
            _devices.Clear();
        }
    }

    /// <summary>
    /// Sort this device collection by numeric device number.
    /// </summary>
    public void SortByDeviceNumber()
    {
        lock (_devicesLock)
        {
            _devices.Sort((a, b) => a.DeviceNumber.CompareTo(b.DeviceNumber));
        }
    }

    /// <summary>
    /// Sort by line and station where available.
    /// </summary>
    public void SortByLineStation()
    {
        lock (_devicesLock)
        {
            _devices.Sort((a, b) =>
            {
                var lineCompare = a.Config.Line.CompareTo(b.Config.Line);
                if (lineCompare != 0) return lineCompare;

                // A null or empty station list sorts as 0, ahead of devices with a positive first
                // station.
                var stationA = a.Config.Station?.FirstOrDefault() ?? 0;
                var stationB = b.Config.Station?.FirstOrDefault() ?? 0;
                return stationA.CompareTo(stationB);
            });
        }
    }

    /// <summary>
    /// Move one device to a new position.
    /// </summary>
    /// <param name="currentIndex">Current zero-based device index.</param>
    /// <param name="newIndex">Target zero-based index.</param>
    public bool MoveDevice(int currentIndex, int newIndex)
    {
        lock (_devicesLock)
        {
            // Both indexes must be valid in the current list; because the device is removed before
            // inserting, newIndex is its final position.
            if (currentIndex >= 0 && currentIndex < _devices.Count &&
                newIndex >= 0 && newIndex < _devices.Count)
            {
                var device = _devices[currentIndex];
                _devices.RemoveAt(currentIndex);
                _devices.Insert(newIndex, device);
                return true;
            }
        }

        return false;
    }
}
