/*
 * Returns the created action template as a resource in reply to CreateActionTemplateCommand. Only
 * the public constructor fills the required resource.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class CreateActionTemplateResponse
{
    protected CreateActionTemplateResponse()
    {
    }

    public CreateActionTemplateResponse(ActionTemplateResource actionTemplateResource)
    {
        ActionTemplateResource = actionTemplateResource;
    }

    [Required]
    public ActionTemplateResource ActionTemplateResource { get; set; }
}
