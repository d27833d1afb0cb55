/*
 * Second version of the space search request, with the same required space and optional type,
 * answered with SearchActionTemplatesResponseV2.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class SearchActionTemplatesRequestV2 : IRequest<SearchActionTemplatesRequestV2, SearchActionTemplatesResponseV2>
{
    protected SearchActionTemplatesRequestV2() {}

    public SearchActionTemplatesRequestV2(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    /// <summary>
    /// Declared nullable here, matching its optional status.
    /// </summary>
    [Optional]
    public string? Type { get; set; }
}
