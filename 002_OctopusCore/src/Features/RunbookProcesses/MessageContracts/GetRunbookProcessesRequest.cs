/*
 * Request for a page of runbook processes within a space. Only the space is required. Skip and
 * Take are optional, and each carries its own pagination validator and description.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessesRequest : IRequest<GetRunbookProcessesRequest, GetRunbookProcessesResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetRunbookProcessesRequest() { }

    public GetRunbookProcessesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// When Skip or Take is left null, the handler's GetPaginationValues call decides what to use.
    /// </summary>
    [Optional]
    [PaginationSkipValidator, PaginationSkipDescription]
    public int? Skip { get; set; }

    [Optional]
    [PaginationTakeValidator, PaginationTakeDescription]
    public int? Take { get; set; }
}
