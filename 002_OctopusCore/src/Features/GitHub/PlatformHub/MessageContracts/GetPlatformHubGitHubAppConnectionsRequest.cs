/*
 * Paging request for the PlatformHub GitHub App connection list. Skip and Take feed the store
 * query, and Take also becomes ItemsPerPage in the response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitHubAppConnectionsRequest : IRequest<GetPlatformHubGitHubAppConnectionsRequest,
    GetPlatformHubGitHubAppConnectionsResponse>
{
    public GetPlatformHubGitHubAppConnectionsRequest(int skip, int take)
    {
        Skip = skip;
        Take = take;
    }

    /// <summary>
    /// Validation and description of the skip value come from the shared pagination attributes.
    /// </summary>
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeDescription]
    [PaginationTakeValidator]
    [Required]
    public int Take { get; set; }
}
