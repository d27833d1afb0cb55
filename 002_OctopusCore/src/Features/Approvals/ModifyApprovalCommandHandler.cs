/*
 * Handles a change to an approval's status and notes. It loads the current user from the principal
 * and then the target approval. It refuses unless that user owns the approval and the approval
 * belongs to the command's server task approval, and again unless the parent change is still in
 * PreApproval and active. Only after every check passes is the approval changed and written back.
 */
using Octopus.Core.Features.Approvals.Mapping;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Model.Approvals;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Approvals;

public class ModifyApprovalCommandHandler :
	IHandleCommand<ModifyApprovalCommand, ApprovalResource>
{
	readonly IDocumentStore<Approval, ApprovalId> approvalDocumentStore;
	readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
	readonly IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalDocumentStore;
	readonly IOctopusPrincipalInternal octopusPrincipal;

	public ModifyApprovalCommandHandler(IDocumentStore<Approval, ApprovalId> approvalDocumentStore, IReadOnlyDocumentStore<User, UserId> userDocumentStore, IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalDocumentStore, IOctopusPrincipalInternal octopusPrincipal)
	{
		this.approvalDocumentStore = approvalDocumentStore;
		this.userDocumentStore = userDocumentStore;
		this.serverTaskApprovalDocumentStore = serverTaskApprovalDocumentStore;
		this.octopusPrincipal = octopusPrincipal;
	}
	
	public async Task<ApprovalResource> Handle(ModifyApprovalCommand command, CancellationToken cancellationToken)
	{
		// The principal's id is turned into a UserId so the owner check below compares ids of the
		// same kind.
		var user = await userDocumentStore.GetAsync(octopusPrincipal.Id.ToUserId(), cancellationToken);
		var approval = await approvalDocumentStore.GetAsync(command.Id, cancellationToken);
		
		// Check if user owns approval
		if (approval.UserId != user.Id)
		{
			throw new DomainException("You are unauthorized to modify this approval"); 
		}
		 // Stops a caller from pairing a valid approval id with a different server task approval,
		 // whose change state would otherwise be the one checked below.
		 if (approval.ServerTaskApprovalId != command.ServerTaskApprovalId)
		{
			throw new DomainException();
		}

		// Check if the change is open
		var serverTaskApproval = await serverTaskApprovalDocumentStore.GetAsync(command.ServerTaskApprovalId, cancellationToken);
		// Both conditions must hold to continue: a change that has left PreApproval, or one that
		// is no longer active, blocks the edit.
		if (serverTaskApproval.Change.State != ChangeRequestApprovalState.PreApproval || !serverTaskApproval.Change.Active )
		{
			throw new DomainException( "Cannot modify an approval when a change has completed");
		}

		// Update the approval and related fields
		var updatedApproval = UpdateApproval(approval, command);
		await approvalDocumentStore.Update(updatedApproval, cancellationToken);
		// UpdateApproval changes and returns the same instance, so the resource built from
		// approval already carries the new status and notes.
		return approval.ToApprovalResource();
	}

	private Approval UpdateApproval(Approval approval, ModifyApprovalCommand command)
	{
		
		// update the approval status and notes
		approval.ChangeStatus(command.Status.ToApprovalStatus());
		approval.ChangeNotes(command.Notes);
	
        return approval;
	}
}
