/*
 * Paged response for the connection list, holding the page's resources and its paging numbers.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitHubAppConnectionsResponse(
    IReadOnlyList<GitHubAppConnectionResource> connections,
    int itemsPerPage,
    int totalResults,
    int numberOfPages)
{
    /// <summary>
    /// The constructor order is items per page, then total results, then page count, which differs
    /// from the property order below.
    /// </summary>
    protected GetPlatformHubGitHubAppConnectionsResponse() : this(default!, default, default, default)
    {
    }

    [Required] public IReadOnlyList<GitHubAppConnectionResource> Connections { get; set; } = connections;

    [Required] public int ItemsPerPage { get; set; } = itemsPerPage;

    [Required] public int NumberOfPages { get; set; } = numberOfPages;

    [Required] public int TotalResults { get; set; } = totalResults;
}
