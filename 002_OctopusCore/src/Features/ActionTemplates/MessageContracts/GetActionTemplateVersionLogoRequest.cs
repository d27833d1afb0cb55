/*
 * Request contract for the logo of one version of an action template in a space, answered with
 * GetActionTemplateVersionLogoResponse. All three values are required and are set together by the
 * public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplateVersionLogoRequest : IRequest<GetActionTemplateVersionLogoRequest, GetActionTemplateVersionLogoResponse>
{
    protected GetActionTemplateVersionLogoRequest() {}

    public GetActionTemplateVersionLogoRequest(SpaceId spaceId, ActionTemplateId typeOrId, int version)
    {
        SpaceId = spaceId;
        TypeOrId = typeOrId;
        Version = version;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ActionTemplateId TypeOrId { get; set; }
    
    /// <summary>
    /// Required on a non-nullable int only checks presence, so the default of zero still satisfies
    /// it.
    /// </summary>
    [Required]
    public int Version { get; set; }
}
