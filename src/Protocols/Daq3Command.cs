/*
 * Defines the one-byte DAQ3 command codes and the fixed sizes, offsets and masks of DAQ3 packets.
 * The command byte sits at offset 0 and the device number at offset 1, and configuration fields
 * begin after a five-byte header, so most payload offsets start at 5.
 */
namespace Daq.Library.Protocols
{
    /// <summary>
    /// The byte backing fits the command slot at offset 0. Many reply codes are the Get code with
    /// bit 0x80 set: GetConfig 0x21 gives RcvConfig 0xA1, and GetIp 0x23 gives RcvIp 0xA3.
    /// </summary>
    public enum Daq3Command : byte
    {
        AdcStart = 0x01,
        AdcStop = 0x02,
        /// <summary>
        /// Retx and RetxRange share 0x03 and 0x04 with DaqRetransmitCommand Single and Range, so a
        /// cast between the two enums keeps the byte.
        /// </summary>
        Retx = 0x03,
        RetxRange = 0x04,
        Download = 0x05,
        DownloadHeaders = 0x06,
        TriggerAtTime = 0x07,
        StartGeoTest = 0x08,
        StartInstrTest = 0x09,
        StartPulseTest = 0x0A,
        StartOutput = 0x0B,
        StopOutput = 0x0C,
        StartGeoTestExt = 0x0D,
        SetTime = 0x0E,
        GetTime = 0x0F,
        NoiseEnable = 0x10,
        NoiseDisable = 0x11,
        /// <summary>
        /// File variants are the plain retransmit codes plus 0x10: Retx 0x03 becomes 0x13 and
        /// RetxRange 0x04 becomes 0x14; 0x12 has no member.
        /// </summary>
        RetxFile = 0x13,
        RetxRangeFile = 0x14,
        DownloadHeadersByDate = 0x15,
        DownloadNewHeaders = 0x16,
        StopDownloadHeaders = 0x17,
        GetFileList = 0x18,
        StopGetFileList = 0x19,
        RetxFileList = 0x1A,
        GetNewFileList = 0x1B,
        SetGpio = 0x1C,
        GetGpio = 0x1D,
        StartGmCalibr = 0x1E,
        SetGmCalibr = 0x1F,
        SetConfig = 0x20,
        GetConfig = 0x21,
        SetIp = 0x22,
        GetIp = 0x23,
        SetAcqParams = 0x24,
        GetAcqParams = 0x25,
        SetDac = 0x26,
        GetDac = 0x27,
        SetCalibr = 0x28,
        GetCalibr = 0x29,
        SetGps = 0x2A,
        GetGPS = 0x2B,
        SetGpsConfig = 0x2C,
        GetDspVer = 0x2D,
        SetMux = 0x2E,
        GetMux = 0x2F,
        SetOutData = 0x30,
        GetOutData = 0x31,
        InitDaq = 0x32,
        GetGeoTestResults = 0x33,
        SetAcqMin = 0x34,
        GetAcqMin = 0x35,
        SetAcqMax = 0x36,
        GetAcqMax = 0x37,
        SetStandalone = 0x38,
        GetStandalone = 0x39,
        SetOsc = 0x3A,
        GetOsc = 0x3B,
        SetTimer = 0x3C,
        GetTimer = 0x3D,
        SetAuxConfig = 0x3E,
        GetAuxConfig = 0x3F,
        SetOutParam = 0x40,
        GetOutParam = 0x41,
        SetFilter = 0x42,
        GetFilter = 0x43,
        SetLtaStaParam = 0x44,
        GetLtaStaParam = 0x45,
        SetGeometry = 0x46,
        GetGeometry = 0x47,
        /// <summary>
        /// No member takes 0x48, so GetStatus 0x49 has no Set partner; its reply RcvStatus is 0xC9.
        /// </summary>
        GetStatus = 0x49,
        SetCalibrHi = 0x4A,
        GetSleepAtTime = 0x4B,
        SetSigmaParam = 0x4C,
        GetSigmaParam = 0x4D,
        SetSleepAtTime = 0x4E,
        GetSigmaTest = 0x4F,
        SetCalibRCoeff = 0x50,
        GetCalibRCoeff = 0x51,
        SetCalibROffset = 0x52,
        GetCalibROffset = 0x53,
        SetGeophoneParameters = 0x54,
        GetGeophoneParameters = 0x55,
        SetEthernetSpeed = 0x56,
        GetInstrTestResults = 0x57,
        GetEthernetSpeed = 0x58,
        GetStatusBits = 0x59,
        SetWifiPowerInterval = 0x5A,
        GetWifiPowerInterval = 0x5B,
        GetHealth = 0x5C,
        SetDebug = 0x5E,
        ResetFlash = 0x60,
        ResetDaq = 0x61,
        EraseFlash = 0x62,
        Bootloader = 0x63,
        WifiPower = 0x64,
        RadioPower = 0x65,
        MonitorEnable = 0x66,
        MonitorDisable = 0x67,
        /// <summary>
        /// These match some DaqStatusCode names but not their values (WaitingTrig 0x71 against 5,
        /// Triggered 0x72 against 2), so the two enums cannot be cast into each other.
        /// </summary>
        WaitingTrig = 0x71,
        Triggered = 0x72,
        FinishedRec = 0x73,
        WaitingPrestart = 0x74,
        DataStart = 0x80,
        Data = 0x81,
        DataEnd = 0x82,
        DataPretrig = 0x83,
        AuxData = 0x84,
        MonitorData = 0x85,
        DataGeometry = 0x87,
        FileList = 0x88,
        AdcRmsNoise = 0x90,
        RcvTime = 0x91,
        RcvMacTable = 0x92,
        FlushMacTable = 0x93,
        RmsNoise = 0x94,
        RcvGpio = 0x9C,
        RcvGeoTestResultsExt = 0x9D,
        RcvConfig = 0xA1,
        RcvIp = 0xA3,
        RcvAcqParams = 0xA5,
        RcvDac = 0xA7,
        RcvCalibr = 0xA9,
        GpsData = 0xAB,
        RcvGpsConfig = 0xAC,
        RcvDspVer = 0xAD,
        RcvMux = 0xAF,
        RcvOutData = 0xB1,
        RcvGeoTestResults = 0xB3,
        RcvAcqMin = 0xB5,
        RcvAcqMax = 0xB7,
        RcvStandalone = 0xB9,
        RcvOsc = 0xBB,
        RcvTimer = 0xBD,
        RcvOutParam = 0xC1,
        RcvFilter = 0xC3,
        RcvLtaStaParam = 0xC5,
        RcvGeometry = 0xC7,
        RcvStatus = 0xC9,
        /// <summary>
        /// The plus-0x80 rule does not always start from the Get code: RcvSigmaParam 0xCC is
        /// SetSigmaParam 0x4C plus 0x80, and RcvSleepAtTime 0xCE matches SetSleepAtTime 0x4E.
        /// </summary>
        RcvSigmaParam = 0xCC,
        RcvSleepAtTime = 0xCE,
        RcvCalibRCoeff = 0xD1,
        RcvCalibROffset = 0xD3,
        RcvGeophoneParameters = 0xD5,
        RcvInstrTestResults = 0xD7,
        RcvEthernetSpeed = 0xD8,
        RcvStatusBits = 0xD9,
        RcvWifiPowerInterval = 0xDB,
        RcvHealth = 0xDC,
        RcvDebug = 0xDE,
        DaqError = 0xE0,
        RecordNotFound = 0xE1,      // An AMQP-only AcQ 1.2.21 response. Do not extend the shared UDP command range.
        RabbitMqParam = 0xE2,       // AMQP credentials response command.
        DaqOk = 0xF0,
        DaqFinished = 0xF1,
        ChanNum = 0xF2,
        FduMessage = 0xFD
    }

    internal static class Daq3ProtocolConstants
    {
        public const int OffsetCommand = 0;
        public const int OffsetDeviceNumber = 1;
        /// <summary>
        /// HeaderSize 5 puts the first field after the header at offset 5, where
        /// AcqParamOffsetChannelCount and IpConfigOffsetAddress begin.
        /// </summary>
        public const int HeaderSize = 5;

        public const int MaxChannels = 24;
        public const int MaxChannelsExtended = 120;
        public const int MaxRetransmitPackets = 20;

        public const double Daq3MaxAmplitude = 3.58;

        // Minimal command packet: command + device number
        public const int CommandPacketSize = 2;

        // GetAcqParams-related fields
        public const int AcqParamHeaderSize = 24;
        /// <summary>
        /// AcqParamHeaderSize equals AcqParamOffsetGainArray, 24, so the fixed fields end where the
        /// gains begin; 145 bytes in all leaves 121 from offset 24.
        /// </summary>
        public const int AcqParamFullSize = 145;

        // GetDac-related fields
        public const int DacPacketSize = 79;

        // GetOsc/SetOsc-related fields
        public const int OscPacketSize = 8;

        // GetIp-related fields
        public const int IpConfigPacketSize = 19;

        // Offsets inside a configuration packet after the 5-byte header.
        public const int AcqParamOffsetChannelCount = 5;
        /// <summary>
        /// The gap to the next offset bounds each field: sample rate and samples get four bytes,
        /// trigger channel, level and delay two each, and channel count, trigger source and bytes
        /// 21 to 23 one each.
        /// </summary>
        public const int AcqParamOffsetSampleRate = 6;
        public const int AcqParamOffsetSamples = 10;
        public const int AcqParamOffsetTriggerSource = 14;
        public const int AcqParamOffsetTriggerChannel = 15;
        public const int AcqParamOffsetTriggerLevel = 17;
        public const int AcqParamOffsetTriggerDelay = 19;
        public const int AcqParamOffsetAutoStart = 21;
        public const int AcqParamOffsetOutEnable = 22;
        public const int AcqParamOffsetStandalone = 23;
        public const int AcqParamOffsetGainArray = 24;

        // DataStart-related and long-packet offsets.
        public const int DataStartOffsetResolution = 1;
        /// <summary>
        /// DataStart uses its own layout: byte 1 is resolution, not the device number; device
        /// number, record number and first and last sequence take four bytes each from 2, 6, 10 and
        /// 14.
        /// </summary>
        public const int DataStartOffsetDeviceNumber = 2;
        public const int DataStartOffsetRecordNumber = 6;
        public const int DataStartOffsetFirstSequence = 10;
        public const int DataStartOffsetLastSequence = 14;
        public const int DataStartLongExtendedOffset = 18;
        /// <summary>
        /// In the long form, channel count and sample rate take two bytes each, 65–66 and 67–68,
        /// before samples at 69.
        /// </summary>
        public const int DataStartLongOffsetChannelCount = 65;
        public const int DataStartLongOffsetSampleRate = 67;
        public const int DataStartLongOffsetSamples = 69;

        // GetIp offsets inside the packet after the 5-byte header.
        public const int IpConfigOffsetAddress = 5;
        /// <summary>
        /// Address and netmask take four bytes each, AutoIp is byte 13 and gateway spans 14 to 17,
        /// inside the 19-byte IpConfigPacketSize.
        /// </summary>
        public const int IpConfigOffsetNetmask = 9;
        public const int IpConfigOffsetAutoIp = 13;
        public const int IpConfigOffsetGateway = 14;

        public const double CalibrationScaleFactor = 1000000.0;

        // Sensor parameter packet structure:
        // [0]    cmd = DAQ_COMMAND_RCV_GEOPHONE_PARAMETERS
        // [1]    device number
        // [2-3]  number (little-endian)
        // [4]    range index
        // [5-8]  damping * 100 (little-endian)
        // [9-12] gain / DAC scale (little-endian)
        // [13]   limits marker 1 = 0x22
        // [14]   limits marker 2 = 0x11
        // [15-18] f20 * 1000 (little-endian)
        // [19+]  null-terminated description string
        public const int MaxSensorParamLength = 50;
        public const byte SensorLimitsMarker1 = 0x22;
        public const byte SensorLimitsMarker2 = 0x11;

        /// <summary>
        /// 15 &lt;&lt; 12 gives 0xF000 for auto-enable and 1 &lt;&lt; 12 gives 0x1000 for
        /// auto-disable, both inside this mask.
        /// </summary>
        public const int OscValueMask = 0x0FFF;          // bits 11-0: channel value
        public const int OscAutoModeMask = 0xF000;       // bits 15-12: 15=auto-enable, 1=auto-disable
        public const int OscAutoModeShift = 12;
        /// <summary>
        /// A masked 0x800 exceeds OscMaxValue 2047 and, as 12-bit two's complement, stands for
        /// −2048, while 0x7FF is 2047.
        /// </summary>
        public const int OscMinValue = -2048;            // minimum 12-bit signed value
        public const int OscMaxValue = 2047;             // maximum 12-bit signed value

        public const byte DefaultGpsCount = 1;
        public const byte TimeSourceGps = 1;
        public const byte TimeSourceRadio = 3;
    }
}
