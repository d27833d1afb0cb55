/*
 * Command carrying what is needed to record a new approval in a space: the parent server task
 * approval, the chosen status and notes. Handling it yields an ApprovalResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.ServerTaskApproval;

namespace Octopus.Core.Features.Approvals.MessageContracts;

[MessageContract]
public class CreateApprovalCommand : ICommand<CreateApprovalCommand, ApprovalResource>, ISpaceScoped
{
    /// <summary>
    /// Protected, so outside code must use the full constructor, while subclasses can still start
    /// from an empty instance.
    /// </summary>
    protected CreateApprovalCommand() { }
    
    public CreateApprovalCommand(SpaceId spaceId, ServerTaskApprovalId serverTaskApprovalId,
        ApprovalStatus status, string notes)
    {
        SpaceId = spaceId;
        ServerTaskApprovalId = serverTaskApprovalId;
        // Wraps a new ApprovalStatus around the given value instead of keeping the caller's
        // instance. A null status throws here.
        Status = new ApprovalStatus(status.Value);
        Notes = notes;
    }
    
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ServerTaskApprovalId ServerTaskApprovalId { get; set; }
    [Required] public ApprovalStatus Status { get; set; }
    [Required] public string Notes { get; set; }
}
