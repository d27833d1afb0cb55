/*
 * A filtered request for a space's tag sets, with optional paging. Each filter defaults to empty
 * or null, and Skip and Take are checked by the pagination attributes.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class GetTagSetsRequest : IRequest<GetTagSetsRequest, GetTagSetsResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetTagSetsRequest()
    {
    }

    public GetTagSetsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required] public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Ids, Scopes and Types all start as empty collections rather than null, and PartialName
    /// defaults to null.
    /// </summary>
    [Optional] public IReadOnlyCollection<string> Ids { get; set; } = [];

    [Optional] public TagSetScope[] Scopes { get; set; } = [];

    [Optional] public TagSetType[] Types { get; set; } = [];

    [Optional] public string? PartialName { get; set; }

    /// <summary>
    /// Skip and Take are nullable, so a request may leave paging out; when they are set, the
    /// validator attributes check their values.
    /// </summary>
    [Optional]
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    public int? Skip { get; set; }

    [Optional]
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    public int? Take { get; set; }
}
