/*
 * Wraps the whole repository list for a connection, with no paging totals.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubRepositoriesForConnectionResponse
{
    protected GetGitHubRepositoriesForConnectionResponse()
    {
    }

    public GetGitHubRepositoriesForConnectionResponse(IReadOnlyList<GitHubRepositoryResponse> repositories)
    {
        Repositories = repositories;
    }

    /// <summary>
    /// [Required] rejects a null list but accepts an empty one.
    /// </summary>
    [Required]
    public IReadOnlyList<GitHubRepositoryResponse> Repositories { get; protected set; }
}
