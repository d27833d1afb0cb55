/*
 * Declares async listing of Git branches, as an array, for given persistence settings.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories;

public interface IRemoteGitRepository
{
    Task<GitBranch[]> GetBranches(GitPersistenceSettings settings, CancellationToken cancellationToken);
}
