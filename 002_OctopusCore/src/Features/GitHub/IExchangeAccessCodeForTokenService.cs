/*
 * Exchanges an access code for a GitHubAppToken asynchronously. The result is nullable, so callers
 * must handle a null token.
 */
using System.Threading.Tasks;
using System.Threading;
using Octopus.Core.Model.GitHub;

#nullable enable
namespace Octopus.Core.Features.GitHub
{
    public interface IExchangeAccessCodeForTokenService
    {
        Task<GitHubAppToken?> ExchangeCode(string accessCode, CancellationToken cancellationToken);
    }
}
