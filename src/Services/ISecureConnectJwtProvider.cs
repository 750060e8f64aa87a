using System.Threading;
using System.Threading.Tasks;

namespace Daq.Library.Services
{
    /// <summary>
    /// Minimal JWT acquisition boundary for SecureConnect username/JWT mode.
    /// Controllers receive this abstraction instead of owning token lifetime rules.
    /// </summary>
    public interface ISecureConnectJwtProvider
    {
        Task<string> GetTokenAsync(CancellationToken cancellationToken = default);
    }
}
