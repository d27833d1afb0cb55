using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Approvals;

/// <summary>
/// Reads one page of a space's server task approvals, filtered by the state of their change and by provider.
/// </summary>
[MessageContract]
public class GetAllServerTaskApprovalsRequest : IRequest<GetAllServerTaskApprovalsRequest, PaginatedCollection<ServerTaskApprovalResource>>, IPaginationRequest, ISpaceScoped
{
    protected GetAllServerTaskApprovalsRequest()
    {
    }

    public GetAllServerTaskApprovalsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    public int Take { get; set; }

    [Optional]
    public ApprovalProviderId? ProviderId { get; set; }

    /// <summary>
    /// The state of the approvals' change to match.
    /// </summary>
    [Optional]
    public string? State { get; set; }

    /// <summary>
    /// The handler reads the state filter under this name.
    /// </summary>
    public string? ApprovalStatus => State;
}
