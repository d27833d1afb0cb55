/*
 * Request for the process template summaries of one space, answered with
 * GetProcessTemplateSummariesBffResponse. The space id is its only input and is required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateSummariesBffRequest: IRequest<GetProcessTemplateSummariesBffRequest, GetProcessTemplateSummariesBffResponse>
{
    //Needed for serialization and deserialization
    protected GetProcessTemplateSummariesBffRequest()
    {
    }

    public GetProcessTemplateSummariesBffRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }
    [Required]
    public SpaceId SpaceId { get; set; }
}
