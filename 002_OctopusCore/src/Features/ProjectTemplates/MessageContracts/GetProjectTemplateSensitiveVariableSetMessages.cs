/*
 * Carries a request for a project template's sensitive variables and a response that holds them as
 * a ProjectTemplateVariableSetResource. The template is named by slug alone, with no Git
 * reference.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetProjectTemplateSensitiveVariableSetRequest : IRequest<GetProjectTemplateSensitiveVariableSetRequest, GetProjectTemplateSensitiveVariableSetResponse>, ISystemScoped
{
    protected GetProjectTemplateSensitiveVariableSetRequest()
    {
    }

    public GetProjectTemplateSensitiveVariableSetRequest(ProjectTemplateSlug templateSlug)
    {
        TemplateSlug = templateSlug;
    }

    [Required]
    public ProjectTemplateSlug TemplateSlug { get; set; }
}

[MessageContract]
public class GetProjectTemplateSensitiveVariableSetResponse
{
    /// <summary>
    /// This response has only the one-argument constructor, so creating it always requires passing
    /// a value for the variable set.
    /// </summary>
    public GetProjectTemplateSensitiveVariableSetResponse(ProjectTemplateVariableSetResource variables)
    {
        Variables = variables;
    }

    public ProjectTemplateVariableSetResource Variables { get; set; }
}
