/*
 * Experimental reply to the by-id request, wrapping the found template resource as its one
 * required property, which the public constructor sets.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetProjectTemplateByIdResponse
{
    public GetProjectTemplateByIdResponse(ProjectTemplateResource projectTemplate)
    {
        ProjectTemplate = projectTemplate;
    }

    protected GetProjectTemplateByIdResponse()
    {
    }

    [Required]
    public ProjectTemplateResource ProjectTemplate { get; set; }
}
