/*
 * Request contract for every action template in a space, with no filters or paging, answered with
 * GetAllActionTemplatesResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetAllActionTemplatesRequest : IRequest<GetAllActionTemplatesRequest, GetAllActionTemplatesResponse>
{
    protected GetAllActionTemplatesRequest()
    {
    }

    public GetAllActionTemplatesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
}
