/*
 * Response contract wrapping the single action template version returned for
 * GetActionTemplateVersionRequest.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplateVersionResponse
{
    /// <summary>
    /// Leaves ActionTemplateResource null; only the public constructor yields a filled response.
    /// </summary>
    protected GetActionTemplateVersionResponse(){}
    public GetActionTemplateVersionResponse(ActionTemplateResource actionTemplateResource)
    {
        ActionTemplateResource = actionTemplateResource;
    }
    
    [Required]
    public ActionTemplateResource ActionTemplateResource { get; set; }
}
