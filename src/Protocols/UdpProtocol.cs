/*
 * Carries the decoded contents of each DAQ reply or notification as an event-argument object, one
 * class per reply type, with a few helper classes for per-channel rows. Every event class derives
 * from DaqEventArgs, so each one carries a device number and a UTC timestamp. Properties are
 * settable and unvalidated, so the producer fills whatever the reply contained. Non-nullable
 * collections start as empty arrays or dictionaries, while nullable properties stay null until a
 * producer assigns them. AutoStartMode and RecordStateCode are computed properties that turn raw
 * bytes into typed values on every read.
 */
using Daq.Library.Models;
using Seismic.Core;
using System;
using System.Collections.Generic;

namespace Daq.Library.Protocols
{
    // =========================================================================
    // Core Event Args
    // =========================================================================

    public class DaqEventArgs : EventArgs
    {
        /// <summary>
        /// No default is assigned, so an event raised without setting it reports device 0.
        /// </summary>
        public uint DeviceNumber { get; set; }
        /// <summary>
        /// Filled from DateTime.UtcNow when the args object is constructed, so it marks creation
        /// time, not packet arrival time, unless the producer overwrites it; the value's Kind is
        /// Utc.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Pairs a record number with a status code for status-change notifications; both are plain
    /// settable values with no cross-check.
    /// </summary>
    public class DaqStatusEventArgs : DaqEventArgs
    {
        public uint RecordNumber { get; set; }
        public DaqStatusCode Status { get; set; }
    }

    /// <summary>
    /// ErrorMessage is nullable, so an error may carry only its numeric ErrorCode.
    /// </summary>
    public class DaqErrorEventArgs : DaqEventArgs
    {
        public ushort ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }

    // =========================================================================
    // Acquisition Event Args
    // =========================================================================

    public class DaqRecordStartedEventArgs : DaqEventArgs
    {
        public uint RecordNumber { get; set; }
        public bool IsGpsTrigger { get; set; }
        public byte TimeSource { get; set; }
        /// <summary>
        /// Defaults to HighPrecisionDateTime.UtcNow at construction, so an event whose trigger time
        /// is never assigned reports when the object was created rather than a device time.
        /// </summary>
        public HighPrecisionDateTime TriggerTime { get; set; } = HighPrecisionDateTime.UtcNow;
    }

    public class DaqGpsDataEventArgs : DaqEventArgs
    {
        /// <summary>
        /// GpsString starts empty, and the three coordinates are nullable, so a sentence that
        /// yields no position can be told apart from a real 0.0 reading.
        /// </summary>
        public string GpsString { get; set; } = string.Empty;
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Elevation { get; set; }
    }

    public class DaqSystemTimeEventArgs : DaqEventArgs
    {
        public byte TimeStatus { get; set; }
        /// <summary>
        /// Stored as a 64-bit unsigned count alongside the raw TimeStatus byte; no conversion to
        /// DateTime is done here.
        /// </summary>
        public ulong Microseconds { get; set; }
    }

    /// <summary>
    /// Describes the start of a data transfer; the inclusive range FirstSequence..LastSequence
    /// identifies the packets that belong to RecordNumber.
    /// </summary>
    public class DaqDataStartReceivedEventArgs : DaqEventArgs
    {
        public uint RecordNumber { get; set; }
        public uint FirstSequence { get; set; }
        public uint LastSequence { get; set; }
        public int Samples { get; set; }
        public int ChannelCount { get; set; }
        public int SampleRate { get; set; }
        public ushort RawChannelCount { get; set; }
        public ushort TriggerDelay { get; set; }
        public string? GpsString { get; set; }
        public uint ShotId { get; set; }
        public int ShotDate { get; set; }
        public int ShotTime { get; set; }
        /// <summary>
        /// The per-channel arrays are nullable and independent of each other; nothing here ties
        /// their lengths to ChannelCount or RawChannelCount, so check lengths before indexing.
        /// </summary>
        public int[]? ChannelMapping { get; set; }
        public int[]? ChannelGains { get; set; }
        public double[]? ChannelCalibrations { get; set; }
    }

    /// <summary>
    /// One packet of record data; PacketNumber and TotalPackets locate it within the transfer, and
    /// Data defaults to an empty array rather than null.
    /// </summary>
    public class DaqDataReceivedEventArgs : DaqEventArgs
    {
        public uint RecordNumber { get; set; }
        public Daq3Command Command { get; set; }
        public bool IsComplete { get; set; }
        public uint PacketNumber { get; set; }
        public uint TotalPackets { get; set; }
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// For an EX packet with 3 channels and 250 samples per channel, InterleavedSamples holds 250 ×
    /// 3 = 750 ints and TraceData holds 3 arrays of 250 floats; at the documented 0.0004 s interval
    /// those samples span 250 × 0.0004 = 0.1 s.
    /// </summary>
    public class DaqMonitorDataReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Which reply type triggered this delivery.
        /// RCV_RMS_DATA = legacy 24-bit packed RMS.
        /// RCV_RMS_DATA_EX = full monitor trace (raw 24-bit interleaved + time + gains).
        /// </summary>
        public Daq3Command Command { get; set; }

        // ---- Common fields (present in both packet types) ----
        public int ChannelCount { get; set; }

        /// <summary>Nanosecond time-of-day from the DAQ's GPS/RTC.</summary>
        public ulong TimeNanoseconds { get; set; }

        /// <summary>
        /// Absolute packet timestamp derived from TimeNanoseconds.
        /// This represents the sensing time, not the UDP send time.
        /// </summary>
        public DateTime PacketDateTime { get; set; }

        // ---- DAQ3_RCV_RMS_DATA_EX fields (zero/empty for legacy packets) ----

        /// <summary>Samples per channel in this packet. 0 for legacy RMS packets.</summary>
        public int SamplesPerChannel { get; set; }

        /// <summary>Packet sequence number. 0 for legacy RMS packets.</summary>
        public int SequenceNumber { get; set; }

        /// <summary>
        /// Seconds between successive samples (0.0004 s at 2500 Hz).
        /// 0.0 for legacy RMS packets.
        /// </summary>
        public double SampleInterval { get; set; }

        /// <summary>
        /// Per-channel gain codes (0–6), one byte per channel.
        /// Empty for legacy RMS packets.
        /// </summary>
        public byte[] ChannelGainCodes { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Per-channel linear amplifier gains decoded from ChannelGainCodes.
        /// Empty for legacy RMS packets.
        /// </summary>
        public int[] ChannelGains { get; set; } = Array.Empty<int>();

        // ---- Data fields ----

        // Legacy DAQ3_RCV_RMS_DATA: 3 bytes packed per channel (range ±11 mV).
        // Empty for DAQ3_RCV_RMS_DATA_EX packets.
        public byte[] RawData { get; set; } = Array.Empty<byte>();

        // DAQ3_RCV_RMS_DATA_EX: sign-extended gain-included int32 per sample.
        // SamplesPerChannel × ChannelCount values, channel-major interleaved.
        // Empty for legacy RMS packets.
        public int[] InterleavedSamples { get; set; } = Array.Empty<int>();

        /// <summary>
        /// De-interleaved float arrays produced by the decoder.
        /// TraceData[ch][n] where n = 0..SamplesPerChannel-1.
        /// DAQ3_RCV_RMS_DATA_EX: physical volts (gain + calibration applied).
        /// DAQ3_RCV_RMS_DATA: mV (24-bit direct).
        /// </summary>
        public IReadOnlyList<float[]> TraceData { get; set; } = Array.Empty<float[]>();
    }

    // =========================================================================
    // Configuration Event Args
    // =========================================================================

    public class DaqConfigReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Only IpAddress is non-nullable (defaulting to empty); Netmask, Gateway and AutoIp are
        /// nullable, so this reply can report acquisition settings without network details.
        /// </summary>
        public string IpAddress { get; set; } = string.Empty;
        public string? Netmask { get; set; }
        public string? Gateway { get; set; }
        public bool? AutoIp { get; set; }
        public int ChannelCount { get; set; }
        public uint SampleRate { get; set; }
        public uint Samples { get; set; }
        public byte TriggerSource { get; set; }
        public ushort DaqVersion { get; set; }
        public uint DaqDate { get; set; }
    }

    public class DaqAcqParamsReceivedEventArgs : DaqEventArgs
    {
        public int ChannelCount { get; set; }
        public uint SampleRate { get; set; }
        public uint Samples { get; set; }
        public byte TriggerSource { get; set; }
        public ushort TriggerChannel { get; set; }
        public double TriggerLevel { get; set; }
        public int TriggerEdgeIndex { get; set; }
        public ushort TriggerDelay { get; set; }
        public byte AutoStart { get; set; }
        /// <summary>
        /// Recomputed on every read from the raw AutoStart byte; a byte with no defined
        /// AutoStartMode member falls back to Disabled instead of yielding an undefined enum value.
        /// </summary>
        public AutoStartMode AutoStartMode =>
            Enum.IsDefined(typeof(AutoStartMode), AutoStart) ? (AutoStartMode)AutoStart : AutoStartMode.Disabled;
        public byte OutEnable { get; set; }
        public byte Standalone { get; set; }
        /// <summary>
        /// Both per-channel dictionaries are keyed by int channel and are nullable with no default,
        /// so they stay null unless the reply supplies them.
        /// </summary>
        public IReadOnlyDictionary<int, uint>? ChannelGains { get; set; }
        public IReadOnlyDictionary<int, bool>? ChannelEnabled { get; set; }
    }

    public class DaqDeviceConfigReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// The version is held as two separate bytes; no combined version number is formed here.
        /// </summary>
        public byte DaqVersionHi { get; set; }
        public byte DaqVersionLo { get; set; }
        public uint DaqDate { get; set; }
        public byte Resolution { get; set; }
    }

    /// <summary>
    /// Unlike DaqConfigReceivedEventArgs, Netmask is non-nullable with an empty default and AutoIp
    /// is a plain bool, so an unset AutoIp reads as false.
    /// </summary>
    public class DaqIpConfigReceivedEventArgs : DaqEventArgs
    {
        public string IpAddress { get; set; } = string.Empty;
        public string Netmask { get; set; } = string.Empty;
        public string? Gateway { get; set; }
        public bool AutoIp { get; set; }
    }

    public class DaqSigmaParamsReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Sample settings plus a gain and three raw filter and sensor selector bytes; the bytes
        /// are kept as received and are not mapped to enums here.
        /// </summary>
        public uint SampleRate { get; set; }
        public uint Samples { get; set; }
        public uint SigmaGain { get; set; }
        public byte LowCutFilter { get; set; }
        public byte FilterType { get; set; }
        public byte SensorType { get; set; }
    }

    public class DaqDACsReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Each entry keeps the sign as a separate flag next to a short Value, keyed by int index;
        /// the map starts empty rather than null.
        /// </summary>
        public IReadOnlyDictionary<int, (bool Sign, short Value)> DacValues { get; set; } = new Dictionary<int, (bool, short)>();
    }

    public class DaqMuxConfigReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Raw mux setting bytes keyed by int index; the map starts empty.
        /// </summary>
        public IReadOnlyDictionary<int, byte> MuxSettings { get; set; } = new Dictionary<int, byte>();
    }

    public class DaqCalibrReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// HiGainCoeffs is nullable with no default, so it stays null unless set, while
        /// LowGainCoeffs always starts as an empty dictionary.
        /// </summary>
        public IReadOnlyDictionary<int, double>? HiGainCoeffs { get; set; }
        public IReadOnlyDictionary<int, double> LowGainCoeffs { get; set; } = new Dictionary<int, double>();
    }

    public class DaqOscReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Value is signed int while AutoMode is a raw byte; neither is range-checked.
        /// </summary>
        public int Value { get; set; }
        public byte AutoMode { get; set; }
    }

    public class DaqTimerReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Both timer values are unsigned 32-bit and are passed through without unit conversion.
        /// </summary>
        public uint TimerStart { get; set; }
        public uint TimerInterval { get; set; }
    }

    public class DaqFilterReceivedEventArgs : DaqEventArgs
    {
        public byte LowCutFilter { get; set; }
    }

    public class DaqGeometryReceivedEventArgs : DaqEventArgs
    {
        public uint Line { get; set; }
        /// <summary>
        /// Station numbers keyed by int position under a single Line value; the map starts empty.
        /// </summary>
        public IReadOnlyDictionary<int, uint> Stations { get; set; } = new Dictionary<int, uint>();
    }

    // =========================================================================
    // Status Event Args
    // =========================================================================

    public class DaqStatusInfoReceivedEventArgs : DaqEventArgs
    {
        public double Battery { get; set; }
        /// <summary>
        /// Signed byte, so the representable temperature range is -128 to 127.
        /// </summary>
        public sbyte Temperature { get; set; }
        public byte CfStatus { get; set; }
        public byte FreeDiskPercent { get; set; }
        public byte RecordState { get; set; }

        /// <summary>
        /// Decoded on each access by Daq3Protocol.DecodeRcvStatusRecordState, so changing
        /// RecordState immediately changes this value; nothing is cached.
        /// </summary>
        public DaqStatusCode RecordStateCode =>
            Daq3Protocol.DecodeRcvStatusRecordState(RecordState);
        /// <summary>
        /// Nullable so a status reply with no recorded file or no GPS time can leave these unset.
        /// </summary>
        public DateTime? LastRecordTime { get; set; }
        public TimeSpan? GpsTime { get; set; }
        /// <summary>
        /// Position is split into whole degrees, decimal minutes and a direction character for each
        /// axis; no combined decimal-degree value is stored.
        /// </summary>
        public int LatitudeDegrees { get; set; }
        public double LatitudeMinutes { get; set; }
        public char LatitudeDirection { get; set; }
        public int LongitudeDegrees { get; set; }
        public double LongitudeMinutes { get; set; }
        public char LongitudeDirection { get; set; }
        public double Altitude { get; set; }
        public byte GpsQuality { get; set; }
        public byte Satellites { get; set; }
        public double Hdop { get; set; }
        public byte Humidity { get; set; }
        public double DiskSizeGb { get; set; }
        public byte PowerUpIntervalMinutes { get; set; }
        public bool IsWiFiOn { get; set; }

        // DAQ3_RCV_STATUS_EX extended fields (zero/empty for standard STATUS replies)
        public IReadOnlyList<double> RmsNoise { get; set; } = Array.Empty<double>();   // per-channel RMS (V), LowGain
    }

    /// <summary>
    /// Mirrors much of the status reply and adds GPS, USB storage and channel-count fields.
    /// </summary>
    public class DaqHealthInfoReceivedEventArgs : DaqEventArgs
    {
        public double Battery { get; set; }
        public sbyte Temperature { get; set; }
        public byte Humidity { get; set; }
        public byte FileSystemStatus { get; set; }
        public byte FreeDiskPercent { get; set; }
        public byte RecordState { get; set; }
        public DateTime? LastRecordTime { get; set; }
        public TimeSpan? GpsTime { get; set; }
        public int LatitudeDegrees { get; set; }
        public double LatitudeMinutes { get; set; }
        public char LatitudeDirection { get; set; }
        public int LongitudeDegrees { get; set; }
        public double LongitudeMinutes { get; set; }
        public char LongitudeDirection { get; set; }
        public double Altitude { get; set; }
        public byte GpsQuality { get; set; }
        public byte Satellites { get; set; }
        public double Hdop { get; set; }
        public byte GpsStatus { get; set; }
        public byte UsbConnected { get; set; }
        public byte UsbFileSystemStatus { get; set; }
        public byte UsbFreeDiskPercent { get; set; }
        /// <summary>
        /// Nothing links the length of ChannelRmsVolts to TotalChannels or EnabledChannels; index
        /// it by its own Count.
        /// </summary>
        public byte TotalChannels { get; set; }
        public byte EnabledChannels { get; set; }
        public IReadOnlyList<double> ChannelRmsVolts { get; set; } = Array.Empty<double>();
    }

    public class DaqCoefRReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Coefficients keyed by int index, starting as an empty dictionary.
        /// </summary>
        public IReadOnlyDictionary<int, double> Coefficients { get; set; } = new Dictionary<int, double>();
    }

    public class DaqOffsetRReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Offsets keyed by int index, starting as an empty dictionary.
        /// </summary>
        public IReadOnlyDictionary<int, double> Offsets { get; set; } = new Dictionary<int, double>();
    }

    public class DaqDSPVerReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// The DSP version is held as two separate bytes plus a raw date value, matching the
        /// device-version layout.
        /// </summary>
        public byte DspVerHi { get; set; }
        public byte DspVerLo { get; set; }
        public uint DspDate { get; set; }
    }

    public class DaqNoiseDataReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// A byte, so the count is limited to 0–255.
        /// </summary>
        public byte Count { get; set; }
    }

    public class DaqRmsDataReceivedEventArgs : DaqEventArgs
    {
        public int ChannelCount { get; set; }
    }

    public class DaqDebugDataReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string DebugString { get; set; } = string.Empty;
    }

    public class DaqFileFinishedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string Filename { get; set; } = string.Empty;
    }

    // =========================================================================
    // Test Event Args
    // =========================================================================

    /// <summary>
    /// Per-channel result from a geophone test (response to CMD_GEO_TESTR).
    /// </summary>
    public class DaqGeoTestChannelResult
    {
        /// <summary>1-based absolute channel index.</summary>
        public int ChannelIndex { get; set; }
        /// <summary>Geophone resistance (Ω).</summary>
        public float Resistance { get; set; }
        /// <summary>Geophone damping ratio (dimensionless).</summary>
        public float Damping { get; set; }
        /// <summary>Geophone natural frequency (Hz).</summary>
        public float Frequency { get; set; }
        /// <summary>Geophone sensitivity (V/m/s).</summary>
        public float Sensitivity { get; set; }
        /// <summary>Geophone insulation resistance (percentage, 0–100+).</summary>
        public float Leakage { get; set; }
    }

    /// <summary>
    /// Holds the same four measures as DaqGeoTestChannelResult without Leakage, and serves as one
    /// bound in DaqGeoTestLimitsReceivedEventArgs.
    /// </summary>
    public class DaqGeoTestParameters
    {
        public float Resistance { get; set; }
        public float Damping { get; set; }
        public float Frequency { get; set; }
        public float Sensitivity { get; set; }
    }

    public class DaqGeoTestResultsReceivedEventArgs : DaqEventArgs
    {
        /// <summary>First channel (1-based) covered by this response.</summary>
        public int StartChannel { get; set; }
        /// <summary>Total channels requested in the original test.</summary>
        public int RequestedChannelCount { get; set; }
        /// <summary>
        /// A response can cover a slice of the requested channels starting at StartChannel;
        /// Channels is not checked against RequestedChannelCount.
        /// </summary>
        public IReadOnlyList<DaqGeoTestChannelResult> Channels { get; set; } = Array.Empty<DaqGeoTestChannelResult>();
    }

    public class DaqGeoTestLimitsReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Each args object builds its own Minimum and Maximum instances, so changing one bound
        /// does not affect the other or any other event.
        /// </summary>
        public DaqGeoTestParameters Minimum { get; set; } = new DaqGeoTestParameters();
        public DaqGeoTestParameters Maximum { get; set; } = new DaqGeoTestParameters();
    }

    public class DaqInstrTestResultsReceivedEventArgs : DaqEventArgs
    {
        /// <summary>First channel (1-based, inclusive) covered in this response.</summary>
        public int StartChannel { get; set; }

        /// <summary>Last channel (1-based, inclusive) covered in this response.</summary>
        public int EndChannel { get; set; }

        /// <summary>
        /// The span StartChannel..EndChannel is inclusive, so 9..16 covers 16 − 9 + 1 = 8 channels;
        /// the Channels count is not checked against that span.
        /// </summary>
        public IReadOnlyList<DaqInstrTestChannelResult> Channels { get; set; } = Array.Empty<DaqInstrTestChannelResult>();
    }

    public class DaqInstrTestChannelResult
    {
        /// <summary>1-based absolute channel index.</summary>
        public int ChannelIndex { get; set; }
        public float DcOffset { get; set; }
        public float Gain { get; set; }
        public float Noise { get; set; }
        public float Cmrr { get; set; }
        public float Thd { get; set; }
        public float GainError { get; set; }
        public float PhaseError { get; set; }
        public float FilterDelay { get; set; }
        public float Crosstalk { get; set; }
    }

    public class DaqAcqLimitsReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// The same field set serves both limit replies, and only IsMinimum distinguishes them.
        /// </summary>
        public bool IsMinimum { get; set; }
        public int ChannelCount { get; set; }
        public uint SampleRate { get; set; }
        public uint Samples { get; set; }
        public byte TriggerSource { get; set; }
    }

    // =========================================================================
    // System Event Args
    // =========================================================================

    public class DaqStandaloneReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Raw standalone-mode byte with no enum mapping.
        /// </summary>
        public byte StandaloneMode { get; set; }
    }

    public class DaqFileListReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// List of file names, starting as an empty array.
        /// </summary>
        public IReadOnlyList<string> Files { get; set; } = Array.Empty<string>();
    }

    public class DaqWiFiPowerReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Raw power byte, passed through unchanged.
        /// </summary>
        public byte WiFiPower { get; set; }
    }

    public class DaqGpioReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// A 16-bit unsigned value.
        /// </summary>
        public ushort GpioValue { get; set; }
    }

    // =========================================================================
    // LTA/STA Event Args
    // =========================================================================

    public class DaqLtaStaReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// The voting thresholds and the pre-trigger, post-trigger and startup sample counts are
        /// unsigned and apply to the whole device, with per-channel settings in Channels.
        /// </summary>
        public uint TriggerVotingThreshold { get; set; }
        public uint DetriggerVotingThreshold { get; set; }
        public uint PreTriggerSamples { get; set; }
        public uint PostTriggerSamples { get; set; }
        public uint StartupDelaySamples { get; set; }
        public IReadOnlyList<DaqLtaStaChannelParams> Channels { get; set; } = Array.Empty<DaqLtaStaChannelParams>();
    }

    /// <summary>
    /// Has no channel-number field, so a channel's settings are identified only by their position
    /// in the Channels list.
    /// </summary>
    public class DaqLtaStaChannelParams
    {
        public byte LpfShift { get; set; }
        public byte HpfShift { get; set; }
        public byte StaShift { get; set; }
        public byte LtaShift { get; set; }
        /// <summary>
        /// Stored as a raw byte rather than a bool, so values other than 0 and 1 pass through
        /// unchanged.
        /// </summary>
        public byte LtaFrozenWhenTriggered { get; set; }
        public ushort TriggerRatio { get; set; }
        public ushort DetriggerRatio { get; set; }
        public ushort VotesForTrigger { get; set; }
        public ushort VotesAgainstTrigger { get; set; }
    }

    // =========================================================================
    // Power Event Args
    // =========================================================================

    public class DaqSleepReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// OffTime and OnTime are nullable, so a reply can report Enabled without a schedule.
        /// </summary>
        public bool Enabled { get; set; }
        public DateTime? OffTime { get; set; }
        public DateTime? OnTime { get; set; }
    }

    public class DaqSpeedReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Two raw speed bytes kept as received.
        /// </summary>
        public byte Speed1 { get; set; }
        public byte Speed2 { get; set; }
    }

    // =========================================================================
    // FDU Event Args
    // =========================================================================

    public class DaqFduMessageReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// SubType is always present, while every other scalar is nullable and stays null unless
        /// the decoder fills it; Channels defaults to empty.
        /// </summary>
        public byte SubType { get; set; }
        public byte? LinkIndex { get; set; }
        public byte? LinkState { get; set; }
        public byte? ChannelCount { get; set; }
        public byte? Voltage { get; set; }
        public byte? Current { get; set; }
        public IReadOnlyList<DaqFduChannelInfo> Channels { get; set; } = Array.Empty<DaqFduChannelInfo>();
    }

    public class DaqFduChannelInfo
    {
        /// <summary>
        /// Channel number, type byte and a 32-bit serial number for one entry of an FDU message.
        /// </summary>
        public byte ChannelNumber { get; set; }
        public byte Type { get; set; }
        public uint SerialNumber { get; set; }
    }

    // =========================================================================
    // RabbitMQ Event Args
    // =========================================================================

    public class DaqRabbitMqReceivedEventArgs : DaqEventArgs
    {
        /// <summary>
        /// Host, virtual host, user and password default to empty strings, and Port is a plain int
        /// with no range check here.
        /// </summary>
        public bool Enabled { get; set; }
        public string HostAddress { get; set; } = string.Empty;
        public int Port { get; set; }
        public string VirtualHost { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
