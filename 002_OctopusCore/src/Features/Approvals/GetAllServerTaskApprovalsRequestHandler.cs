/*
 * Returns one page of server task approvals together with the total count reported by the store.
 * When the request carries an ApprovalStatus, only documents whose value at ChangeStatePath equals
 * it are kept, while a null status leaves the query unfiltered. Ordering by Id before Skip and
 * Take keeps page boundaries consistent across requests.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Approvals;
using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Approvals;

public class GetAllServerTaskApprovalsRequestHandler(IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore)
    : IHandleRequest<GetAllServerTaskApprovalsRequest, PaginatedCollection<ServerTaskApprovalResource>>
{
    private const string ChangeStatePath = "$.Change.State";
    
    public async Task<PaginatedCollection < ServerTaskApprovalResource >>
        Handle(GetAllServerTaskApprovalsRequest request, CancellationToken cancellationToken
    )
    {
        var (serverTaskApprovals, totalResults) = await serverTaskApprovalStore
        .Query()
        .If(request.ApprovalStatus is not null, q => q.WhereJsonFieldEquals(ChangeStatePath, request.ApprovalStatus!))
        .OrderBy(sta => sta.Id)
        .ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

        // Each stored document is mapped to its resource form, and totalResults is passed through
        // unchanged, so it can exceed the number of items on this page.
        return new PaginatedCollection<ServerTaskApprovalResource>(serverTaskApprovals.Select(a => a.ToServerTaskApproval()).ToList(), totalResults);
    }
}
