/*
 * Reply to the create-template command, holding the resulting template resource as its single
 * required property; the protected constructor leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class CreateProjectTemplateResponse
{
    [Required]
    public ProjectTemplateResource Resource { get; set; }

    protected CreateProjectTemplateResponse()
    {
    }

    public CreateProjectTemplateResponse(ProjectTemplateResource resource)
    {
        Resource = resource;
    }
}
