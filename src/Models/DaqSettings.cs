/*
 * Plain settings objects grouped under one root: acquisition, trigger, network and a list of
 * device configurations. Every nested object and collection is created by its initializer, so a
 * freshly constructed root has no null sections and callers can set members without checks. The
 * types only hold values and do no validation of their own.
 */
using System.Collections.Generic;

namespace Daq.Library.Models
{
    public class DaqSettings
    {
        /// <summary>
        /// The setters allow a whole section to be replaced, including with null, so only the
        /// initial values are certain to be non-null.
        /// </summary>
        public AcquisitionSettings Acquisition { get; set; } = new AcquisitionSettings();
        public TriggerSettings Trigger { get; set; } = new TriggerSettings();
        public NetworkSettings Network { get; set; } = new NetworkSettings();
        public DevicesSettings Devices { get; set; } = new DevicesSettings();
    }

    public class AcquisitionSettings
    {
        /// <summary>
        /// Rate and sample count share the default 500, so the default 500 samples at 500 samples
        /// per second span one second.
        /// </summary>
        public uint SampleRateSps { get; set; } = 500;
        public uint Samples { get; set; } = 500;
        public int GainIndex { get; set; } = 1;
        public AutoStartMode AutoStartMode { get; set; }
        public int TriggerWindowMs { get; set; } = 50;
        public int RecordTimeoutTicks { get; set; } = 100;
        public bool StreamOnly { get; set; }
        public uint StartId { get; set; } = 1;
        public int FfidIncrement { get; set; } = 1;
        public bool DownloadAfterShot { get; set; }
        public int FilterIndex { get; set; } = 11;
    }

    public class TriggerSettings
    {
        public TriggerType TriggerSource { get; set; }
        public double TriggerDelay { get; set; }
        public TriggerEdgeType TriggerEdge { get; set; }
        public int TriggerChannel { get; set; }
        public double TriggerLevel { get; set; } = 2.0;
        public int TriggerHoldOff { get; set; }
        public bool UseGpsTrigger { get; set; }
    }

    public class NetworkSettings
    {
        public NetworkMode Mode { get; set; }
        public bool EnableRabbitMq { get; set; }
        public RabbitMqAuthMode RabbitMqAuthMode { get; set; }
        public string? LicenseFilePath { get; set; }
        /// <summary>
        /// The host, port 5672, virtual host "/" and guest account match a stock local RabbitMQ
        /// broker. 5672 is the standard AMQP port.
        /// </summary>
        public string RabbitMqHost { get; set; } = "localhost";
        public int RabbitMqPort { get; set; } = 5672;
        public string RabbitMqVirtualHost { get; set; } = "/";
        public string RabbitMqUsername { get; set; } = "guest";
        public string RabbitMqPassword { get; set; } = "guest";
        public string UdpBroadcastAddress { get; set; } = "255.255.255.255";
        public int UdpBroadcastPort { get; set; } = 21234;
        public int FtpPort { get; set; } = 21;
        public string FtpUserName { get; set; } = string.Empty;
        public string FtpPassword { get; set; } = "<ftp-password>";
        public string FtpRootPath { get; set; } = string.Empty;
        public string SecureConnectQueueName { get; set; } = "server_queue";
        public string SecureConnectBasePath { get; set; } = string.Empty;
    }

    public class DevicesSettings
    {
        public List<DeviceConfig> DeviceConfigs { get; set; } = new List<DeviceConfig>();
    }

    public class DeviceConfig
    {
        public uint DeviceNumber { get; set; }
        public string IpAddress { get; set; } = string.Empty;
        public string ManualTargetIpAddress { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public int RecordTimeout { get; set; }
        public int ReceiveTimeout { get; set; }
        public int GainIndex { get; set; }
        public int Line { get; set; }
        /// <summary>
        /// ChannelCount defaults to 24, while the channel dictionaries start empty, so readers must
        /// handle a missing key.
        /// </summary>
        public int ChannelCount { get; set; } = 24;
        public ushort DaqVersion { get; set; }
        public byte TimeStatus { get; set; }
        public ulong TimeUsec { get; set; }
        public Dictionary<int, int> ChannelOrder { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> Station { get; set; } = new Dictionary<int, int>();
        public string GpsString { get; set; } = string.Empty;
        public Dictionary<int, bool> ChannelEnabled { get; set; } = new Dictionary<int, bool>();
        public Dictionary<int, uint> ChannelGain { get; set; } = new Dictionary<int, uint>();
    }

    public sealed class RabbitMqConnectionOptions
    {
        public RabbitMqAuthMode AuthMode { get; set; }
        public string Host { get; set; } = "localhost";
        /// <summary>
        /// Port is a string here while NetworkSettings.RabbitMqPort is an int, so copying between
        /// the two needs a conversion.
        /// </summary>
        public string Port { get; set; } = "5672";
        public string VirtualHost { get; set; } = "/";
        public string UserName { get; set; } = "guest";
        public string Password { get; set; } = "guest";
    }
}
