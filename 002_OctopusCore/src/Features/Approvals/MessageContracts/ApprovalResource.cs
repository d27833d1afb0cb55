/*
 * Defines the outward shape of a single approval: the space, its own id, the approving user, the
 * parent server task approval, a name, a status and free-text notes.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Model.ServerTaskApproval;

namespace Octopus.Core.Features.Approvals.MessageContracts;

[MessageContract]
public class ApprovalResource
{
     /// <summary>
     /// ToApprovalResource passes arguments by position, so this order matters: userId comes before
     /// serverTaskApprovalId, and name before status. Properties are assigned only here, and their
     /// setters are protected.
     /// </summary>
     public ApprovalResource(SpaceId spaceId, ApprovalId id, UserId userId, ServerTaskApprovalId serverTaskApprovalId, string name, ApprovalStatus status, string notes)
     {
         SpaceId = spaceId;
         Id = id;
         Name = name;
         ServerTaskApprovalId = serverTaskApprovalId;
         UserId = userId;
         Status = status;
         Notes = notes;
     }

     public SpaceId SpaceId { get; protected set; }
     public ApprovalId Id { get; protected set; }
     public string Name { get; protected set; }
     public ServerTaskApprovalId ServerTaskApprovalId { get; protected set; }
     public UserId UserId { get; protected set; }
     public ApprovalStatus Status { get; protected set; }
     public string Notes { get; protected set; }
}
