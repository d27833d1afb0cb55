/*
 * Returns a raw Git repository for the given access settings, reusing an existing one or creating
 * it.
 */
using Octopus.Core.Model.Git;
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Repositories.Remotes.GitHub;

public interface IRawGitHubGitRepositoryFactory
{
    IRawGitRepository GetOrCreate(IGitRepositoryAccessSettings settings);
}
