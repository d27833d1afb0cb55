/*
 * Request contract for tag sets across spaces. Every filter is optional, so an empty request asks
 * for all tag sets that the handler's toggles allow.
 */
using System.ComponentModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetAllTagSetsAcrossAllSpacesBffRequest :
    IRequest<GetAllTagSetsAcrossAllSpacesBffRequest, GetAllTagSetsAcrossAllSpacesBffResponse>
{
    [Optional]
    [Description("Filter results to tagset in space")]
    public string? FilterBySpace { get; set; }

    [Optional]
    [Description("Filter results to tagset not in space")]
    public string? FilterByExcludedSpace { get; set; }

    [Optional]
    public IReadOnlyCollection<TagSetScope> Scopes { get; set; } = [];
}
