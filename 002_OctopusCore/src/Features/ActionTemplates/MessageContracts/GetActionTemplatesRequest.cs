/*
 * Request contract for listing action templates in a space, with optional id, community and
 * partial-name filters. Optional paging comes through IOptionalPaginationRequest. Skip and Take
 * are nullable, so leaving them out can be told apart from passing zero.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplatesRequest : IRequest<GetActionTemplatesRequest, GetActionTemplatesResponse>, IOptionalPaginationRequest
{
    protected GetActionTemplatesRequest()
    {
    }

    public GetActionTemplatesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Defaults to an empty collection rather than null.
    /// </summary>
    [Optional]
    public IReadOnlyCollection<string> Ids { get; set; } = [];

    /// <summary>
    /// Nullable, so an unset value is distinct from false.
    /// </summary>
    [Optional]
    public bool? IsCommunityActionTemplate { get; set; }

    [Optional]
    public string? PartialName { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}
