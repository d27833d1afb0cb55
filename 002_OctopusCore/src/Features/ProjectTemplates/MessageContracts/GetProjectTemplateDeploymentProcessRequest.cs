/*
 * Experimental request for a template's deployment process at a Git reference. It is keyed by
 * typed slug and ref exactly like the by-id request, but paired with the deployment-process
 * response. Being system scoped, it carries no space id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetProjectTemplateDeploymentProcessRequest : IRequest<GetProjectTemplateDeploymentProcessRequest, GetProjectTemplateDeploymentProcessResponse>
    , ISystemScoped
{
    public GetProjectTemplateDeploymentProcessRequest(ProjectTemplateSlug slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    protected GetProjectTemplateDeploymentProcessRequest()
    {
    }

    [Required]
    public ProjectTemplateSlug Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }
}
