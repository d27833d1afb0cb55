/*
 * Factory that returns an IRawGitRepository for a given set of repository access settings.
 */
using Octopus.Core.Model.Git;
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Repositories.GitHub
{
    public interface IRawGitHubGitRepositoryFactory
    {
        IRawGitRepository GetOrCreate(IGitRepositoryAccessSettings settings);
    }
}
