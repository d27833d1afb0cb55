/*
 * Fetches one approval by id and returns its resource form, after first loading the server task
 * approval named in the request. The result of that first lookup is discarded: the call is made
 * only for its effect when that document is not found, which stops the approval lookup from
 * running.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Approvals.Mapping;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Approvals;
using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Approvals;

namespace Octopus.Core.Features.Approvals
{
    public class GetApprovalByIdRequestHandler : IHandleRequest<GetApprovalByIdRequest, ApprovalResource>
    {
        private readonly IReadOnlyDocumentStore<Model.Approvals.Approval, ApprovalId> approvalDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.ServerTaskApproval.ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalDocumentStore;

        public GetApprovalByIdRequestHandler(IReadOnlyDocumentStore<Model.Approvals.Approval, ApprovalId> approvalDocumentStore,
            IReadOnlyDocumentStore<Model.ServerTaskApproval.ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalDocumentStore)
        {
            this.approvalDocumentStore = approvalDocumentStore;
            this.serverTaskApprovalDocumentStore = serverTaskApprovalDocumentStore;
        }

        public async Task<ApprovalResource> Handle(GetApprovalByIdRequest request, CancellationToken cancellationToken)
        {
            // This will throw a not found exception if the server task approval is not found in the space
            await serverTaskApprovalDocumentStore.GetAsync(request.ServerTaskApprovalId, cancellationToken);
            // The order of the two lookups matters here. Swapping them would read the approval
            // before the server task approval check had a chance to stop the request.
            var approval = await approvalDocumentStore.GetAsync(request.Id, cancellationToken);
            return approval.ToApprovalResource();
        }
    }
}
