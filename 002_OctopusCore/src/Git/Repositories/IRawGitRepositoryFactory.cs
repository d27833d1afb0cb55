using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Git;
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Repositories;

/// <summary>
/// Returns the raw repository for the settings, reusing one that already exists.
/// </summary>
public interface IRawGitRepositoryFactory
{
    /// <summary>
    /// Retrieves the <see cref="IRawGitRepository" /> instance associated to a given
    /// set of <see cref="IGitRepositoryAccessSettings" /> or creates a new one if none currently exist.
    /// </summary>
    /// <param name="settings">Settings to be used to access the Git repository</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>Created or retrieved repository connected to <paramref name="settings" /></returns>
    Task<IRawGitRepository> GetOrCreate(IGitRepositoryAccessSettings settings, CancellationToken token);
}
