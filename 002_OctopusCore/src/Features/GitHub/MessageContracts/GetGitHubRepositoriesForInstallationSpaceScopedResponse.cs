/*
 * Returns one page of repositories, with the same three paging totals as
 * GetGitHubAppConnectionsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubRepositoriesForInstallationSpaceScopedResponse
{
    protected GetGitHubRepositoriesForInstallationSpaceScopedResponse()
    {
    }

    /// <summary>
    /// The parameters run itemsPerPage, totalResults, numberOfPages, which differs from the
    /// property declaration order. The counts are stored without checks, Repositories is settable
    /// only here, and the counts stay publicly settable.
    /// </summary>
    public GetGitHubRepositoriesForInstallationSpaceScopedResponse(IReadOnlyList<GitHubRepositoryResponse> repositories,
        int itemsPerPage,
        int totalResults,
        int numberOfPages)
    {
        Repositories = repositories;
        ItemsPerPage = itemsPerPage;
        TotalResults = totalResults;
        NumberOfPages = numberOfPages;
    }

    [Required]
    public IReadOnlyList<GitHubRepositoryResponse> Repositories { get; protected set; }

    [Required]
    public int ItemsPerPage { get; set; }

    [Required]
    public int NumberOfPages { get; set; }

    [Required]
    public int TotalResults { get; set; }
}
