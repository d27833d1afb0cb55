/*
 * Response contract returning the action template resource that results from
 * ModifyActionTemplateCommand.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class ModifyActionTemplateResponse
{
    /// <summary>
    /// Leaves Resource null; the public constructor fills it.
    /// </summary>
    protected ModifyActionTemplateResponse(){}

    public ModifyActionTemplateResponse(ActionTemplateResource resource)
    {
        Resource = resource;
    }
    
    [Required]
    public ActionTemplateResource Resource { get; set; }
}
