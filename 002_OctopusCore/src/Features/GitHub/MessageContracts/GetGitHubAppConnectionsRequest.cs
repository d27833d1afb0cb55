/*
 * A space-scoped, paginated request for the connections in one space, answered by
 * GetGitHubAppConnectionsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppConnectionsRequest : IRequest<GetGitHubAppConnectionsRequest, GetGitHubAppConnectionsResponse>, IPaginationRequest, ISpaceScoped
{
    protected GetGitHubAppConnectionsRequest()
    {
    }

    /// <summary>
    /// Arguments are stored as given; nothing here clamps or corrects skip or take.
    /// </summary>
    public GetGitHubAppConnectionsRequest(SpaceId spaceId, int skip, int take)
    {
        SpaceId = spaceId;
        Skip = skip;
        Take = take;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Skip and Take are non-nullable ints, so [Required] can never fail on them. Any bound on
    /// their values comes only from the pagination validator attributes.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
}
