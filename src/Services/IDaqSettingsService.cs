using Daq.Library.Models;
using System;

namespace Daq.Library.Services
{
    /// <summary>
    /// Abstraction for DAQ settings operations.
    /// Implementations can use local config files (AcQ) or remote web services (Node).
    /// All public API methods take a 1-based deviceNumber and (where applicable) a
    /// 1-based channelNumber, matching the original AcQ contract.
    /// </summary>
    public interface IDaqSettingsService
    {
        /// <summary>
        /// Gets the current DAQ settings.
        /// </summary>
        DaqSettings Settings { get; }

        /// <summary>
        /// Gets the device configuration for a 1-based device number.
        /// </summary>
        DeviceConfig GetDeviceConfig(uint deviceNumber);

        /// <summary>
        /// Raises the SettingsChanged event.
        /// </summary>
        void RaiseSettingsChanged();

        /// <summary>
        /// Event raised when settings change.
        /// </summary>
        event EventHandler<DaqSettings> SettingsChanged;

        // ========== Device Configuration (1-based deviceNumber) ==========

        void SetIpAddress(uint deviceNumber, string ipAddress);
        /// <summary>
        /// The manual address is stored apart from the address set by SetIpAddress.
        /// </summary>
        void SetManualIpAddress(uint deviceNumber, string ipAddress);
        string GetManualIpAddress(uint deviceNumber);

        // ========== Channel Configuration (1-based deviceNumber, 1-based channelNumber) ==========

        void SetChannelEnabled(uint deviceNumber, int channelNumber, bool enabled);
        /// <summary>
        /// channelNumber is 1-based, like deviceNumber, across every channel method.
        /// </summary>
        bool GetChannelEnabled(uint deviceNumber, int channelNumber);

        void SetChannelGain(uint deviceNumber, int channelNumber, uint gain);
        uint GetChannelGain(uint deviceNumber, int channelNumber);

        void SetChannelOrder(uint deviceNumber, int channelNumber, int order);
        int GetChannelOrder(uint deviceNumber, int channelNumber);

        void SetStation(uint deviceNumber, int channelNumber, int station);
        int GetStation(uint deviceNumber, int channelNumber);

        // ========== Line/Channel Count (1-based deviceNumber) ==========

        void SetLine(uint deviceNumber, int line);
        int GetLine(uint deviceNumber);

        void SetChannelCount(uint deviceNumber, int channelCount);
        int GetChannelCount(uint deviceNumber);

        // ========== Timeouts (1-based deviceNumber) ==========

        void SetDaqRecordTimeout(uint deviceNumber, int timeout);
        /// <summary>
        /// The Inc methods raise the stored timeout for the device by a step the implementation
        /// chooses, instead of setting it outright.
        /// </summary>
        void IncDaqRecordTimeout(uint deviceNumber);
        void SetDaqReceiveTimeout(uint deviceNumber, int timeout);
        void IncDaqReceiveTimeout(uint deviceNumber);

        // ========== GPS/Time (1-based deviceNumber) ==========

        void SetDaqGpsString(uint deviceNumber, string gps);
        string GetDaqGpsString(uint deviceNumber);
        /// <summary>
        /// status is the byte read back by GetDaqTimeStatus; usec is the device time in
        /// microseconds.
        /// </summary>
        void SetDaqTime(uint deviceNumber, byte status, ulong usec);
        byte GetDaqTimeStatus(uint deviceNumber);

        // ========== Statistics ==========

        int GetEnabledChannelCount();
        /// <summary>
        /// Device numbers passed to the other methods run from 1 to this count.
        /// </summary>
        int GetDeviceCount();
    }
}
