/*
 * Response contract holding every returned version of an action template as an array.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetAllActionTemplateVersionsResponse
{
    protected GetAllActionTemplateVersionsResponse(){}
    public GetAllActionTemplateVersionsResponse(ActionTemplateResource[] actionTemplateResources)
    {
        ActionTemplateResources = actionTemplateResources;
    }
    
    /// <summary>
    /// Unlike the collection responses here, this has no empty default, so it is null after the
    /// protected constructor.
    /// </summary>
    [Required]
    public ActionTemplateResource[] ActionTemplateResources { get; set; }
}
