/*
 * Request message for listing triggers in a space, with optional paging and a runbook filter. It
 * names GetProjectTriggersResponse as its reply through the IRequest type arguments.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts;

[MessageContract]
public class GetProjectTriggersRequest : IRequest<GetProjectTriggersRequest, GetProjectTriggersResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetProjectTriggersRequest()
    {
    }

    public GetProjectTriggersRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Skip and Take are nullable, so an absent value can be told apart from zero. Their bounds are
    /// checked by the pagination attributes.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }

    /// <summary>
    /// Defaults to an empty array, so the list is empty rather than null unless a caller sets null.
    /// </summary>
    [Optional]
    public RunbookId[] Runbooks { get; set; } = [];
}
