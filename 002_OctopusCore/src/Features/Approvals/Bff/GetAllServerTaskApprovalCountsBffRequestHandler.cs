/*
 * Answers a request for approval counts by grouping the stored server task approvals on the JSON
 * path held in ChangeStatePath. Each group becomes one key-to-count entry in a dictionary, and the
 * whole dictionary is passed to the response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Approvals.Bff.MessageContracts;
using Octopus.Core.Persistence; 
using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Approvals;

namespace Octopus.Core.Features.Approvals.Bff;

public class GetAllServerTaskApprovalCountsBffRequestHandler(IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore)
    : IHandleRequest<GetAllServerTaskApprovalCountsBffRequest, GetAllServerTaskApprovalCountsBffResponse>
{
    /// <summary>
    /// The path points at the State of each document's Change, so the keys are change states.
    /// GetAllServerTaskApprovalsRequestHandler uses the same path string to filter by status.
    /// </summary>
    private const string ChangeStatePath = "$.Change.State";
    public async Task<GetAllServerTaskApprovalCountsBffResponse> Handle(GetAllServerTaskApprovalCountsBffRequest request, CancellationToken cancellationToken)
    {
        // A grouping produces groups only for values that occur, so a state with no stored
        // approvals is absent from the dictionary rather than mapped to zero.
        var serverTaskApprovals = await serverTaskApprovalStore
            .Query()
            .GroupByJsonPath(ChangeStatePath)
            .ToDictionaryAsync(z => z.Key, z => z.Count, cancellationToken);

        return new GetAllServerTaskApprovalCountsBffResponse(serverTaskApprovals);
    }
}
