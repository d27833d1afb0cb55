using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.GitHub
{
    /// <summary>
    /// Supplies an IGitHubAppClient asynchronously, so getting the client may itself involve
    /// awaited work.
    /// </summary>
    public interface IGitHubWebAppClientProvider
    {
        Task<IGitHubAppClient> GetGitHubWebAppClient(CancellationToken cancellationToken);
    }
}
