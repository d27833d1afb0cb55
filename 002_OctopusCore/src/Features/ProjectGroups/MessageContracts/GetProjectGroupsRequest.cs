using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

/// <summary>
/// Space-scoped listing that may be narrowed by Ids or PartialName and optionally paged by Skip and
/// Take.
/// </summary>
[MessageContract]
public class GetProjectGroupsRequest : IRequest<GetProjectGroupsRequest, GetProjectGroupsResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetProjectGroupsRequest()
    {
    }

    public GetProjectGroupsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// When null, no id filter is applied; when given, results are limited to these ids.
    /// </summary>
    [Optional]
    public ProjectGroupId[] Ids { get; set; }

    /// <summary>
    /// Optional name fragment used to narrow results.
    /// </summary>
    [Optional]
    public string PartialName { get; set; }

    /// <summary>
    /// The optional amount to skip over in the result set.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    /// <summary>
    /// The optional amount to take in the result set.
    /// </summary>
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}
