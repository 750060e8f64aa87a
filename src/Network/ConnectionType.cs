namespace Daq.Library.Network
{
    /// <summary>
    /// Transport selector for consumer applications that need one of Daq's local transports.
    /// AcQ originally selected UDP or AMQP; Node station-user sessions select AMQP for their
    /// authenticated remote workstation transport.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// None is zero, so an uninitialised value means no transport has been chosen.
        /// </summary>
        None = 0,
        Udp = 1,
        Amqp = 2
    }
}
