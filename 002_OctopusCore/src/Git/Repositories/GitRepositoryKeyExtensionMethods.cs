/*
 * Builds a key from the settings' URL alone, so credentials play no part in key equality.
 */
using Octopus.Core.Model.Git;

namespace Octopus.Core.Git.Repositories;

public static class GitRepositoryKeyExtensionMethods
{
    public static GitRepositoryKey ToGitRepositoryKey(this IGitRepositoryAccessSettings settings)
    {
        return new GitRepositoryKey(settings.Url);
    }
}
