/*
 * Request for a single project group, identified by both its space and its ProjectGroupId and
 * answered with GetProjectGroupByIdResponse. Both values are required and are set together by the
 * public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
public class GetProjectGroupByIdRequest : IRequest<GetProjectGroupByIdRequest, GetProjectGroupByIdResponse>, ISpaceScoped
{
    protected GetProjectGroupByIdRequest()
    {
    }

    public GetProjectGroupByIdRequest(SpaceId spaceId, ProjectGroupId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectGroupId Id { get; set; }
}
