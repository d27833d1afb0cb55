/*
 * Experimental, system-scoped request to read one project template by its typed slug at a Git
 * reference, answered with the paired by-id response. The public constructor sets both required
 * values together, and the protected one leaves them unset.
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
public class GetProjectTemplateByIdRequest : IRequest<GetProjectTemplateByIdRequest, GetProjectTemplateByIdResponse>, ISystemScoped
{
    public GetProjectTemplateByIdRequest(ProjectTemplateSlug slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    protected GetProjectTemplateByIdRequest()
    {
    }

    [Required]
    public ProjectTemplateSlug Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }
}
