// Stand-in for the unpublished SecureConnect library: only the members that Daq.Library calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using SecureConnect.Models;

namespace SecureConnect.Configuration
{
    /// <summary>
    /// Broker endpoint and credentials.
    /// </summary>
    public class RabbitMQConfig
    {
        public string HostName { get; set; } = "localhost";
        public int Port { get; set; } = 5672;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string VirtualHost { get; set; } = "/";
    }

    /// <summary>
    /// When a provider is set, connections use the endpoint and token of the payload it returns.
    /// </summary>
    public class LicenseOptions
    {
        public ILicenseProvider? Provider { get; set; }
    }

    public interface ILicenseProvider
    {
        Task<LicensePayload> GetLicenseAsync(CancellationToken cancellationToken);
    }

    public class CallbackLicenseProvider : ILicenseProvider
    {
        private readonly Func<CancellationToken, Task<LicensePayload>> _callback;

        public CallbackLicenseProvider(Func<CancellationToken, Task<LicensePayload>> callback)
        {
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        public Task<LicensePayload> GetLicenseAsync(CancellationToken cancellationToken) => _callback(cancellationToken);
    }

    public class SecureConnectOptions
    {
    }
}
