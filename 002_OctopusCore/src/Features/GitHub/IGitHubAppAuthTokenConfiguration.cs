/*
 * Supplies token settings: an issuer fetched asynchronously that may be null, plus a synchronous
 * audience, expiry in minutes and security algorithm name.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAppAuthTokenConfiguration
    {
        Task<string?> GetIssuer(CancellationToken cancellationToken);
        string Audience { get; }
        int ExpiryMinutes { get; }
        string SecurityAlgorithm { get; }
    }
}
