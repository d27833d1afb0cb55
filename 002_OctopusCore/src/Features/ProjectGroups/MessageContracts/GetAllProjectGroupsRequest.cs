/*
 * Request for all project groups in one space, answered with GetAllProjectGroupsResponse. SpaceId
 * is required and exposed through ISpaceScoped.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
public class GetAllProjectGroupsRequest : IRequest<GetAllProjectGroupsRequest, GetAllProjectGroupsResponse>, ISpaceScoped
{
    protected GetAllProjectGroupsRequest()
    {
    }

    public GetAllProjectGroupsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
}
