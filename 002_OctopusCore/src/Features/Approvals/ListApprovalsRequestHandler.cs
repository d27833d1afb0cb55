/*
 * Answers a ListApprovalsRequest. It reads the ServerTaskApproval named by the request, then
 * queries every Approval whose ServerTaskApprovalId matches and maps each one to an
 * ApprovalResource. Both stores are read-only here, so nothing is written.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Approvals.Mapping;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Model.Approvals;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Approvals;

namespace Octopus.Core.Features.Approvals;

public class ListApprovalsRequestHandler :
	IHandleRequest<ListApprovalsRequest, IList<ApprovalResource>>
{
	readonly IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore;
	readonly IReadOnlyDocumentStore<Approval, ApprovalId> approvalStore;

	public ListApprovalsRequestHandler(IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore, IReadOnlyDocumentStore<Approval, ApprovalId> approvalStore)
	{
		this.serverTaskApprovalStore = serverTaskApprovalStore;
		this.approvalStore = approvalStore;
	}
		
	public async Task<IList<ApprovalResource>> Handle(ListApprovalsRequest request, CancellationToken cancellationToken)
	{
		var responsibleForApproval = await serverTaskApprovalStore.GetAsync(request.ServerTaskApprovalId, cancellationToken);
		// The filter runs through the store's query and the results become a list before mapping.
		// When no approvals match, the Select below yields an empty list.
		var approvals = await approvalStore.Query()
			.Where(a => a.ServerTaskApprovalId == request.ServerTaskApprovalId)
			.ToListAsync(cancellationToken);
		// Each Approval goes through ToApprovalResource, which carries its status across as a
		// string-based ApprovalStatus.
		return approvals.Select(a => a.ToApprovalResource()).ToList();
	}
}
