/*
 * Looks up a single server task approval by the request's Id, maps it with ToServerTaskApproval,
 * and wraps the result in a GetServerTaskApprovalByIdResponse. The handler holds only the
 * read-only store and keeps no other state between calls.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Approvals;

namespace Octopus.Core.Features.Approvals
{
    public class GetServerTaskApprovalByIdRequestHandler : IHandleRequest<GetServerTaskApprovalByIdRequest, GetServerTaskApprovalByIdResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.ServerTaskApproval.ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore;

        public GetServerTaskApprovalByIdRequestHandler(
            IReadOnlyDocumentStore<Model.ServerTaskApproval.ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore)
        {
            this.serverTaskApprovalStore = serverTaskApprovalStore;
        }

        public async Task<GetServerTaskApprovalByIdResponse> Handle(GetServerTaskApprovalByIdRequest request, CancellationToken cancellationToken)
        {
            // No check follows the lookup, so what happens for an unknown id depends entirely on
            // how GetAsync treats a missing document.
            var serverTaskApproval = await serverTaskApprovalStore.GetAsync(request.Id, cancellationToken);
            return new GetServerTaskApprovalByIdResponse(serverTaskApproval.ToServerTaskApproval());
        }
    }
}
