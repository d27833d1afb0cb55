/*
 * Request and response contracts for listing server task approvals in a space. The request has
 * optional paging, provider and state filters. The response wraps a paginated collection of items,
 * and each item describes one approval with its environment, project, task, provider, approvals
 * and approvers as named references.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Approvals.Bff.MessageContracts;

[MessageContract]
public class GetAllServerTaskApprovalsBffRequest : IRequest<GetAllServerTaskApprovalsBffRequest, GetAllServerTaskApprovalsBffResponse>, IOptionalPaginationRequest
{
    protected GetAllServerTaskApprovalsBffRequest()
    {
    }

    public GetAllServerTaskApprovalsBffRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    /// <summary>
    /// Skip and Take are nullable, so a request may leave out paging; the attributes hold their
    /// validation and description.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }
    
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
    
    [Optional]
    public ApprovalProviderId? ProviderId { get; set; }
    
    /// <summary>
    /// State is a free string, not an enum, so any value passes this contract unchanged.
    /// </summary>
    [Optional]
    public string State { get; set; }
}

[MessageContract]
public class GetAllServerTaskApprovalsBffResponse
{
    public GetAllServerTaskApprovalsBffResponse(PaginatedCollection<GetAllServerTaskApprovalBffResponse> serverTaskApprovals)
    {
        ServerTaskApprovals = serverTaskApprovals;
    }
    
    [Required]
    public PaginatedCollection<GetAllServerTaskApprovalBffResponse> ServerTaskApprovals { get; private set; }
}

public class GetAllServerTaskApprovalBffResponse
{
    public GetAllServerTaskApprovalBffResponse(
        ServerTaskApprovalId id,
        NamedReferenceItem approvalProvider,
        SpaceId spaceId,
        NamedReferenceItem environment,
        NamedReferenceItem project,
        NamedReferenceItem task,
        ApprovalResource[] approvals,
        string executionState,
        string approvalState,
        NamedReferenceItem[] approvingTeams,  
        NamedReferenceItem[] approvingUsers)
    {
        Id = id;
        SpaceId = spaceId;
        Environment = environment;
        Project = project;
        Task = task;
        ApprovalProvider = approvalProvider;
        Approvals = approvals;
        ExecutionState = executionState;
        ApprovalState = approvalState;
        ApprovingTeams = approvingTeams;
        ApprovingUsers = approvingUsers;
    }
    
    public ServerTaskApprovalId Id { get; set; }
    /// <summary>
    /// SpaceId, Task and ApprovalProvider have only getters, so they are fixed at construction,
    /// while the other properties can be reassigned.
    /// </summary>
    public SpaceId SpaceId { get; }
    public NamedReferenceItem Environment { get; set; }
    public NamedReferenceItem Project { get; set; }
    public NamedReferenceItem Task { get;  }
    public NamedReferenceItem ApprovalProvider { get;  }
    public ApprovalResource[] Approvals { get; set; }
    public string ExecutionState { get; set; }
    public string ApprovalState { get; set; }
    public NamedReferenceItem[] ApprovingTeams { get; set; }
    public NamedReferenceItem[] ApprovingUsers { get; set; }
    /// <summary>
    /// MinimumApproversRequired, IsExternal, ExternalLink and Number are not set by the
    /// constructor, so they keep their defaults (null or false) until they are assigned.
    /// </summary>
    public int? MinimumApproversRequired { get; set; }
    /// <summary>
    /// Recounted from Approvals on every read, and only Approved entries count. For example, three
    /// approvals of which two are Approved give 2.
    /// </summary>
    public int ApprovalsCount => Approvals.Count(a => a.Status == ApprovalStatus.Approved);
    public bool IsExternal { get; set; }
    public string? ExternalLink { get; set; }
    public string? Number { get; set; }
}
