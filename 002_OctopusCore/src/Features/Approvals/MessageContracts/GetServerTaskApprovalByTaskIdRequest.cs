/*
 * Request and response for looking up the approval record attached to a server task within a
 * space. The response wraps a resource marked optional. That resource bundles the approval state,
 * the required approver count and the individual ApprovalResource entries.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Approvals.MessageContracts;

[MessageContract]
public class GetServerTaskApprovalByTaskIdRequest : IRequest<GetServerTaskApprovalByTaskIdRequest, GetServerTaskApprovalByTaskIdResponse>, ISpaceScoped
{
    protected GetServerTaskApprovalByTaskIdRequest() { }
    
    public GetServerTaskApprovalByTaskIdRequest(SpaceId spaceId, ServerTaskId id)
    {
        SpaceId = spaceId;
        Id = id;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ServerTaskId Id { get; set; }
}

[MessageContract]
public class GetServerTaskApprovalByTaskIdResponse
{
    protected GetServerTaskApprovalByTaskIdResponse() { }
    
    public GetServerTaskApprovalByTaskIdResponse(GetServerTaskApprovalByTaskIdResponseResource resource)
    {
        Resource = resource;
    }
    
    [Optional] public GetServerTaskApprovalByTaskIdResponseResource Resource { get; set; }
}

/// <summary>
/// Carries no message contract attribute of its own; it travels inside the response.
/// </summary>
public class GetServerTaskApprovalByTaskIdResponseResource
{
    public GetServerTaskApprovalByTaskIdResponseResource(ServerTaskApprovalId id, SpaceId spaceId, 
        string approvalState, int minimumApproversRequired,
        ApprovalResource[] approvals)
    {
        Id = id;
        SpaceId = spaceId;
        ApprovalState = approvalState;
        MinimumApproversRequired = minimumApproversRequired;
        Approvals = approvals;
    }

    [Required] public ServerTaskApprovalId Id { get; set; }
    [Required] public SpaceId SpaceId { get; set; }
    
    [Required] public ApprovalResource[] Approvals { get; set; }
    
    [Required] public string ApprovalState { get; set; }

    /// <summary>
    /// Neither collection is set by the constructor, so both stay null unless assigned afterwards.
    /// </summary>
    [Optional] public NamedReferenceItemCollection ApprovingUsers { get; set; }
    [Optional] public NamedReferenceItemCollection ApprovingTeams { get; set; }

    /// <summary>
    /// Computed on each read rather than stored: it counts the entries whose Status equals
    /// ApprovalStatus.Approved. For example, two Approved entries and one Rejected give 2.
    /// </summary>
    public int ApprovalsCount => Approvals.Where(a => a.Status == ApprovalStatus.Approved).Count();
    [Required] public int MinimumApproversRequired { get; set; }
}
