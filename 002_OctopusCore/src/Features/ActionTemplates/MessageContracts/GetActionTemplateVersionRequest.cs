/*
 * Request contract for one specific version of an action template within a space, answered with
 * GetActionTemplateVersionResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplateVersionRequest : IRequest<GetActionTemplateVersionRequest, GetActionTemplateVersionResponse>
{
    protected GetActionTemplateVersionRequest() {}

    /// <summary>
    /// Takes the space first but assigns Id first. The setters are independent, so the assignment
    /// order has no effect.
    /// </summary>
    public GetActionTemplateVersionRequest(SpaceId spaceId, ActionTemplateId id, int version)
    {
        Id = id;
        SpaceId = spaceId;
        Version = version;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ActionTemplateId Id { get; set; }
    
    [Required]
    public int Version { get; set; }
}
