/*
 * Returns every machine policy in one unpaged response, read through the store's full-table cache,
 * mapped to resources and sorted by name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.MachinePolicyMappings;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MachinePolicies
{
    public class GetAllMachinePoliciesRequestHandler : IHandleRequest<GetAllMachinePoliciesRequest, GetAllMachinePoliciesResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore;

        public GetAllMachinePoliciesRequestHandler(IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore)
        {
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
        }

        public async Task<GetAllMachinePoliciesResponse> Handle(GetAllMachinePoliciesRequest request, CancellationToken cancellationToken)
        {
            var machinePolicies = await machinePolicyDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Sorting happens in memory after mapping, on the resource Name. When no policies
            // exist, the response holds an empty array.
            return new GetAllMachinePoliciesResponse(machinePolicies.Select(m => m.ToMachinePolicyResource()).OrderBy(a => a.Name).ToArray());
        }
    }
}
