/*
 * Request for a single process template, identified by slug and git ref, both required. The
 * protected parameterless constructor leaves both null despite their non-nullable types, so any
 * code using it must set them.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateByIdBffRequest : IRequest<GetProcessTemplateByIdBffRequest, GetProcessTemplateByIdBffResponse>,
                                                IRequestMessageContract
{
    public GetProcessTemplateByIdBffRequest(string slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    protected GetProcessTemplateByIdBffRequest()
    {
    }

    [Required]
    public string Slug { get; set; } = null!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;
}
