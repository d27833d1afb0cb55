/*
 * Request for the spaces that a process template, identified only by slug, is shared with. Its
 * parameterless constructor is private, so code outside the class must pass a slug.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetSharedSpacesForProcessTemplateBySlugBffRequest : IRequest<GetSharedSpacesForProcessTemplateBySlugBffRequest, GetSharedSpacesForProcessTemplateBySlugBffResponse>
{
    private GetSharedSpacesForProcessTemplateBySlugBffRequest()
    {
    }

    public GetSharedSpacesForProcessTemplateBySlugBffRequest(string slug)
    {
        Slug = slug;
    }

    [Required]
    public string Slug { get; set; }
}
