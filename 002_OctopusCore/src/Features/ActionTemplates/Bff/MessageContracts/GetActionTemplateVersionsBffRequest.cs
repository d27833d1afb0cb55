/*
 * Carries the space and action template id for the versions request. The public constructor sets
 * both, while the protected empty one leaves them for the required property setters.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.Bff.MessageContracts;

[MessageContract]
public class GetActionTemplateVersionsBffRequest : IRequest<GetActionTemplateVersionsBffRequest, GetActionTemplateVersionsBffResponse>
{
    public GetActionTemplateVersionsBffRequest(SpaceId spaceId, ActionTemplateId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected GetActionTemplateVersionsBffRequest()
    {
    }

    [Required] public SpaceId SpaceId { get; set; } = null!;
    [Required] public ActionTemplateId Id { get; set; } = null!;
}
