/*
 * Command to change the status and notes of an existing approval. It names the approval, its space
 * and its parent server task approval, and ModifyApprovalCommandHandler checks these before
 * saving.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.ServerTaskApproval;

namespace Octopus.Core.Features.Approvals.MessageContracts;

[MessageContract]
public class ModifyApprovalCommand : ICommand<ModifyApprovalCommand, ApprovalResource>, ISpaceScoped
{
    protected ModifyApprovalCommand() { }
    
    public ModifyApprovalCommand(SpaceId spaceId, ApprovalId id, ServerTaskApprovalId serverTaskApprovalId, 
        ApprovalStatus status,  string notes)
    {
        SpaceId = spaceId;
        Id = id;
        ServerTaskApprovalId = serverTaskApprovalId;
        Notes = notes;
        Status = status;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    /// <summary>
    /// Both ids have protected setters, so after construction only SpaceId, Status and Notes can be
    /// reassigned from outside.
    /// </summary>
    [Required] public ServerTaskApprovalId ServerTaskApprovalId { get; protected set; }
    [Required] public ApprovalId Id { get; protected set; }
    /// <summary>
    /// Must be Approved or Rejected; ToApprovalStatus throws for anything else.
    /// </summary>
    [Required] public ApprovalStatus Status { get; set; }
    [Required] public string Notes { get; set; }
}
