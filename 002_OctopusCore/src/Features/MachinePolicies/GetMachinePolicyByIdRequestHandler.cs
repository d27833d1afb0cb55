/*
 * Looks up a single machine policy by the request's id and returns it mapped to a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.MachinePolicyMappings;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MachinePolicies
{
    public class GetMachinePolicyByIdRequestHandler : IHandleRequest<GetMachinePolicyByIdRequest, GetMachinePolicyByIdResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore;

        public GetMachinePolicyByIdRequestHandler(IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore)
        {
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
        }

        public async Task<GetMachinePolicyByIdResponse> Handle(GetMachinePolicyByIdRequest request, CancellationToken cancellationToken)
        {
            // The id's string Value is the store key. No check for a missing policy is made here,
            // so that case is left to GetAsync.
            var machinePolicy = await machinePolicyDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            return new GetMachinePolicyByIdResponse(machinePolicy.ToMachinePolicyResource());
        }
    }
}
