/*
 * Defines the request and response for reading a project template's variable set at a given Git
 * reference. It mirrors the sensitive-variable request but adds GitRef, and its response returns
 * the same ProjectTemplateVariableSetResource type through a required Variables property.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetProjectTemplateVariableSetRequest : IRequest<GetProjectTemplateVariableSetRequest, GetProjectTemplateVariableSetResponse>, ISystemScoped
{
    protected GetProjectTemplateVariableSetRequest()
    {
    }

    public GetProjectTemplateVariableSetRequest(GitUnknownRef gitRef, ProjectTemplateSlug templateSlug)
    {
        GitRef = gitRef;
        TemplateSlug = templateSlug;
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public ProjectTemplateSlug TemplateSlug { get; set; }
}

[MessageContract]
public class GetProjectTemplateVariableSetResponse
{
    /// <summary>
    /// Leaves Variables null until a setter runs, so code that builds a response this way must
    /// assign Variables before anything reads it.
    /// </summary>
    protected GetProjectTemplateVariableSetResponse()
    {
    }

    public GetProjectTemplateVariableSetResponse(ProjectTemplateVariableSetResource variables)
    {
        Variables = variables;
    }

    [Required]
    public ProjectTemplateVariableSetResource Variables { get; set; }
}
