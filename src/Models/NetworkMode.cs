namespace Daq.Library.Models
{
    /// <summary>
    /// Connection mode selector for workstation I/O commands.
    /// </summary>
    public enum NetworkMode
    {
        /// <summary>
        /// Raw UDP — unencrypted, same-subnet operation.
        /// </summary>
        Local = 0,

        /// <summary>
        /// AMQP via SecureConnect.Connector — encrypted remote operation,
        /// typically routed through Garlatia AMQP gateway.
        /// </summary>
        Remote = 1
    }
}
