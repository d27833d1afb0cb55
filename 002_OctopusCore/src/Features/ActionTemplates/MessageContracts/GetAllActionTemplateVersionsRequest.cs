/*
 * Request contract for every version of one action template in a space, answered with
 * GetAllActionTemplateVersionsResponse. Both values are required and set together by the public
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetAllActionTemplateVersionsRequest : IRequest<GetAllActionTemplateVersionsRequest, GetAllActionTemplateVersionsResponse>
{
    protected GetAllActionTemplateVersionsRequest() {}

    public GetAllActionTemplateVersionsRequest(SpaceId spaceId, ActionTemplateId id)
    {
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ActionTemplateId Id { get; set; }
}
