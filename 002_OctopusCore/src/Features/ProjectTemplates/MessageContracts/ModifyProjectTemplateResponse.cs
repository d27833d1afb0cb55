/*
 * Wraps the ProjectTemplateResource given back for a ModifyProjectTemplateCommand. The protected
 * constructor leaves Resource null for a subclass or reflection to fill.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
[MessageContract]
public class ModifyProjectTemplateResponse
{
    public ModifyProjectTemplateResponse(ProjectTemplateResource resource)
    {
        Resource = resource;
    }

    protected ModifyProjectTemplateResponse()
    {
    }

    [Required]
    public ProjectTemplateResource Resource { get; set; }
}
