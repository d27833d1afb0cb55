/*
 * Pairs a system-scoped request for a project template's parameter set at a given Git reference
 * with a response that returns that set as a ProjectTemplateParameterSetResource. Here the
 * template is identified by a typed ProjectTemplateSlug, not a plain string.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetProjectTemplateParameterSetRequest : IRequest<GetProjectTemplateParameterSetRequest, GetProjectTemplateParameterSetResponse>, ISystemScoped
{
    /// <summary>
    /// Leaves GitRef and TemplateSlug unset. Only subclasses or reflection can reach it, so
    /// ordinary callers go through the two-argument constructor.
    /// </summary>
    protected GetProjectTemplateParameterSetRequest()
    {
    }

    public GetProjectTemplateParameterSetRequest(GitUnknownRef gitRef, ProjectTemplateSlug templateSlug)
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
public class GetProjectTemplateParameterSetResponse
{
    protected GetProjectTemplateParameterSetResponse()
    {
    }

    public GetProjectTemplateParameterSetResponse(ProjectTemplateParameterSetResource parameters)
    {
        Parameters = parameters;
    }

    [Required]
    public ProjectTemplateParameterSetResource Parameters { get; set; }
}
