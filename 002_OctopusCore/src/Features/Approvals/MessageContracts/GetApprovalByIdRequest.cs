/*
 * Request for one approval, identified by its own id together with its space and parent server
 * task approval. Handling it yields an ApprovalResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.ServerTaskApproval;

namespace Octopus.Core.Features.Approvals.MessageContracts;

[MessageContract]
public class GetApprovalByIdRequest : IRequest<GetApprovalByIdRequest, ApprovalResource>, ISpaceScoped
{
    /// <summary>
    /// Only subclasses can build an empty instance; all other callers pass all three ids.
    /// </summary>
    protected GetApprovalByIdRequest() { }
    
    public GetApprovalByIdRequest(SpaceId spaceId, ServerTaskApprovalId serverTaskApprovalId, ApprovalId id)
    {
        SpaceId = spaceId;
        ServerTaskApprovalId = serverTaskApprovalId;
        Id = id;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ServerTaskApprovalId ServerTaskApprovalId { get; set; }
    [Required] public ApprovalId Id { get; set; }
}
