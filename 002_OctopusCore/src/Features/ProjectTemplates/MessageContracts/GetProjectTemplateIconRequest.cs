/*
 * Carries a project template slug and an unresolved Git ref for an icon request answered by
 * GetProjectTemplateIconResponse; both properties are marked [Required] for DataAnnotations
 * validation.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class GetProjectTemplateIconRequest : IRequest<GetProjectTemplateIconRequest, GetProjectTemplateIconResponse>
{
    public GetProjectTemplateIconRequest(ProjectTemplateSlug slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    protected GetProjectTemplateIconRequest()
    {
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public ProjectTemplateSlug Slug { get; set; }
}
