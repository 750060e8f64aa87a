/*
 * Keeps one DaqSettings object and offers per-device getters and setters over its DeviceConfigs
 * list, keyed by device number. Every accessor goes through GetDeviceConfig, which creates and
 * appends a config for an unknown device number, so even a read can add a device and raise
 * GetDeviceCount. The setters only change the shared settings object and never raise
 * SettingsChanged; subscribers hear of changes only when a caller invokes RaiseSettingsChanged
 * afterwards. Per-channel values live in maps keyed by channel number, which SetChannelCount seeds
 * from channel 1 upward.
 */
using System;
using System.Linq;
using Daq.Library.Models;

namespace Daq.Library.Services
{
    public class DaqSettingsService : IDaqSettingsService
    {
        /// <summary>
        /// Settings returns this same reference rather than a copy, so callers who change it alter
        /// the state every method here reads.
        /// </summary>
        private DaqSettings _settings;

        public DaqSettingsService() : this(new DaqSettings()) { }

        /// <summary>
        /// Lets a subclass supply its own starting settings; the public constructor starts from a
        /// new DaqSettings.
        /// </summary>
        protected DaqSettingsService(DaqSettings settings)
        {
            _settings = settings;
        }

        public DaqSettings Settings => _settings;

        public event EventHandler<DaqSettings> SettingsChanged;

        /// <summary>
        /// Handlers receive the live settings instance, not a snapshot; with no handler attached
        /// the call does nothing.
        /// </summary>
        public void RaiseSettingsChanged()
        {
            SettingsChanged?.Invoke(this, _settings);
        }

        /// <summary>
        /// Linear search where the first config with a matching number wins. On a miss a config
        /// with only DeviceNumber set is created and appended, so getters register devices as a
        /// side effect: GetLine(7) on an empty list adds device 7 and returns its default Line.
        /// </summary>
        public DeviceConfig GetDeviceConfig(uint deviceNumber)
        {
            var deviceConfig = _settings.Devices.DeviceConfigs.FirstOrDefault(d => d.DeviceNumber == deviceNumber);
            if (deviceConfig == null)
            {
                deviceConfig = new DeviceConfig { DeviceNumber = deviceNumber };
                _settings.Devices.DeviceConfigs.Add(deviceConfig);
            }
            return deviceConfig;
        }

        public void SetIpAddress(uint deviceNumber, string ipAddress)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.IpAddress = NormalizeAddress(ipAddress);
        }

        public void SetManualIpAddress(uint deviceNumber, string ipAddress)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.ManualTargetIpAddress = NormalizeAddress(ipAddress);
        }

        public string GetManualIpAddress(uint deviceNumber)
        {
            return GetDeviceConfig(deviceNumber).ManualTargetIpAddress;
        }

        public void SetDeviceEnabled(uint deviceNumber, bool enabled)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.Enabled = enabled;
        }

        public void SetChannelEnabled(uint deviceNumber, int channelNumber, bool enabled)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            // The indexer adds or overwrites, and the channel number is not checked against
            // ChannelCount, so keys outside 1 to ChannelCount are accepted.
            deviceConfig.ChannelEnabled[channelNumber] = enabled;
        }

        public bool GetChannelEnabled(uint deviceNumber, int channelNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            // A channel with no entry reads as disabled here, while GetEnabledChannelCount treats
            // a device with an empty map as having all channels enabled.
            return deviceConfig.ChannelEnabled.TryGetValue(channelNumber, out var enabled) && enabled;
        }

        public void SetChannelGain(uint deviceNumber, int channelNumber, uint gain)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.ChannelGain[channelNumber] = gain;
        }

        public uint GetChannelGain(uint deviceNumber, int channelNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            // A missing entry reads as gain 1, not the GainIndex-based gain that
            // InitializeChannelDefaults would have stored.
            return deviceConfig.ChannelGain.TryGetValue(channelNumber, out var gain) ? gain : 1;
        }

        public void SetChannelOrder(uint deviceNumber, int channelNumber, int order)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.ChannelOrder[channelNumber] = order;
        }

        public int GetChannelOrder(uint deviceNumber, int channelNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            // The default order is the 1-based channel number itself: channel 5 reads as order 5.
            return deviceConfig.ChannelOrder.TryGetValue(channelNumber, out var order) ? order : channelNumber;
        }

        public void SetStation(uint deviceNumber, int channelNumber, int station)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.Station[channelNumber] = station;
        }

        public int GetStation(uint deviceNumber, int channelNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            // Channels with no station entry read as station 0.
            return deviceConfig.Station.TryGetValue(channelNumber, out var station) ? station : 0;
        }

        public void SetLine(uint deviceNumber, int line)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.Line = line;
        }

        public int GetLine(uint deviceNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            return deviceConfig.Line;
        }

        public void SetChannelCount(uint deviceNumber, int channelCount)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.ChannelCount = channelCount;
            // Fills in only the channels 1 to the new count that have no entry yet. Values
            // already set are kept. Lowering the count removes nothing, so entries above it
            // stay and still count in GetEnabledChannelCount.
            InitializeChannelDefaults(deviceConfig);
        }

        public int GetChannelCount(uint deviceNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            return deviceConfig.ChannelCount;
        }

        public void SetDaqRecordTimeout(uint deviceNumber, int timeout)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.RecordTimeout = timeout;
        }


        /// <summary>
        /// Raises the stored timeout by exactly one from its current value, which starts at
        /// whatever the config holds if never set.
        /// </summary>
        public void IncDaqRecordTimeout(uint deviceNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.RecordTimeout++;
        }


        public void SetDaqReceiveTimeout(uint deviceNumber, int timeout)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.ReceiveTimeout = timeout;
        }

        public void IncDaqReceiveTimeout(uint deviceNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.ReceiveTimeout++;
        }


        public void SetDaqGpsString(uint deviceNumber, string gps)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.GpsString = gps;
        }

        public string GetDaqGpsString(uint deviceNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            return deviceConfig.GpsString;
        }

        /// <summary>
        /// Status and microsecond time are written together so a later read sees a matching pair.
        /// </summary>
        public void SetDaqTime(uint deviceNumber, byte status, ulong usec)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            deviceConfig.TimeStatus = status;
            deviceConfig.TimeUsec = usec;
        }

        public byte GetDaqTimeStatus(uint deviceNumber)
        {
            var deviceConfig = GetDeviceConfig(deviceNumber);
            return deviceConfig.TimeStatus;
        }

        /// <summary>
        /// Sums over devices whose Enabled flag is set. An enabled device with ChannelCount 4 and
        /// an empty ChannelEnabled map adds 4; one with flags {1: true, 2: false, 3: true} adds 2
        /// whatever its ChannelCount. A negative ChannelCount adds 0 through Math.Max.
        /// </summary>
        public int GetEnabledChannelCount()
        {
            int count = 0;
            foreach (var deviceConfig in _settings.Devices.DeviceConfigs)
            {
                if (deviceConfig.Enabled)
                {
                    // If per-channel flags are not initialized, assume all channels enabled
                    if (deviceConfig.ChannelEnabled.Count == 0)
                    {
                        count += Math.Max(deviceConfig.ChannelCount, 0);
                    }
                    else
                    {
                        count += deviceConfig.ChannelEnabled.Values.Count(v => v);
                    }
                }
            }
            return count;
        }

        public int GetDeviceCount()
        {
            return _settings.Devices.DeviceConfigs.Count;
        }

        /// <summary>
        /// Seeds defaults only where a channel has no entry, so values set earlier survive; a count
        /// of zero or less leaves the maps untouched.
        /// </summary>
        private static void InitializeChannelDefaults(DeviceConfig deviceConfig)
        {
            if (deviceConfig.ChannelCount <= 0)
            {
                return;
            }

            uint defaultGain = 1;
            // GainIndex 0 to 3 maps to gains 1, 4, 16 and 64; any other index falls back to 1.
            // With GainIndex 2, newly seeded channels get gain 16.
            switch (deviceConfig.GainIndex)
            {
                case 0: defaultGain = 1; break;
                case 1: defaultGain = 4; break;
                case 2: defaultGain = 16; break;
                case 3: defaultGain = 64; break;
                default: defaultGain = 1; break;
            }

            // Channels run from 1 through ChannelCount inclusive. Because existing keys are
            // skipped, changing GainIndex later does not rewrite gains already stored.
            for (int ch = 1; ch <= deviceConfig.ChannelCount; ch++)
            {
                if (!deviceConfig.ChannelEnabled.ContainsKey(ch))
                {
                    deviceConfig.ChannelEnabled[ch] = true;
                }
                if (!deviceConfig.ChannelGain.ContainsKey(ch))
                {
                    deviceConfig.ChannelGain[ch] = defaultGain;
                }
            }
        }

        private static string NormalizeAddress(string ipAddress)
        {
            return string.IsNullOrWhiteSpace(ipAddress) ? string.Empty : ipAddress.Trim();
        }
    }
}
