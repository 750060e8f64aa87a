namespace Daq.Library.Models
{
    /// <summary>
    /// AMQP authentication mode for RabbitMqConnector-backed workstation sessions.
    /// AcQ originally used username/password only; Node also supports JWT-backed user
    /// connections through SecureConnect.Connector for station-user isolation.
    /// </summary>
    public enum RabbitMqAuthMode
    {
        /// <summary>
        /// The numeric value is what gets stored and compared, so members keep their explicit
        /// numbers.
        /// </summary>
        UsernamePassword = 0,
        JwtProvider = 1
    }
}
