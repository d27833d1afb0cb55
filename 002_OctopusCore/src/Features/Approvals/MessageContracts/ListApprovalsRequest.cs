/*
 * Request for all approvals under one server task approval within a space.
 * ListApprovalsRequestHandler answers it with an ApprovalResource list built from the approvals
 * matching ServerTaskApprovalId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.ServerTaskApproval;

namespace Octopus.Core.Features.Approvals.MessageContracts;

[MessageContract]
public class ListApprovalsRequest : IRequest<ListApprovalsRequest, IList<ApprovalResource>>, ISpaceScoped
{
    /// <summary>
    /// Protected, so callers must supply both ids through the public constructor.
    /// </summary>
    protected ListApprovalsRequest() { }
    
    public ListApprovalsRequest(SpaceId spaceId, ServerTaskApprovalId serverTaskApprovalId)
    {
        SpaceId = spaceId;
        ServerTaskApprovalId = serverTaskApprovalId;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ServerTaskApprovalId ServerTaskApprovalId { get; set; }
}
