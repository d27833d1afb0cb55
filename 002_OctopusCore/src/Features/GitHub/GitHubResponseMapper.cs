/*
 * Maps an Octokit repository to the API's GitHubRepositoryResponse. The numeric id becomes a
 * string, and the optional visibility becomes one of three fixed labels.
 */
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub;

public static class GitHubResponseMapper
{
    /// <summary>
    /// This extension block makes ToGitHubRepositoryResponse callable as an instance method on any
    /// Octokit.Repository.
    /// </summary>
    extension(Octokit.Repository repository)
    {
        public GitHubRepositoryResponse ToGitHubRepositoryResponse()
        {
            return new GitHubRepositoryResponse(
                repository.Id.ToString(),
                repository.Name,
                repository.Permissions.Admin,
                repository.Private,
                ToVisibility(repository.Visibility, repository.Private),
                repository.Language,
                repository.CloneUrl,
                repository.DefaultBranch
            );
        }
    }

    static string ToVisibility(Octokit.RepositoryVisibility? visibility, bool isPrivate)
    {
        // A null or unlisted visibility falls back to the Private flag, so null with Private true
        // gives "Private" and null with Private false gives "Public".
        return visibility switch
        {
            Octokit.RepositoryVisibility.Public => "Public",
            Octokit.RepositoryVisibility.Private => "Private",
            Octokit.RepositoryVisibility.Internal => "Internal",
            _ => isPrivate ? "Private" : "Public"
        };
    }
}
