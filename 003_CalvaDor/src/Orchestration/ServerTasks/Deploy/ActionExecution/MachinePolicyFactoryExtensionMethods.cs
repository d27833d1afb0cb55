/*
 * Returns the stored machine policy for an id, or a newly created empty policy for the space when
 * the id is null or no stored policy is found.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MachinePolicies;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

public static class MachinePolicyFactoryExtensionMethods
{
    public static async Task<MachinePolicy> GetMachinePolicyOrCreateEmpty(
        this IMachinePolicyFactory machinePolicyFactory,
        ExecutionsMachinePolicyId machinePolicyId,
        SpaceId spaceId,
        IDocumentStore<MachinePolicy, string> machinePolicyStore,
        CancellationToken cancellationToken)
    {
        // A null id skips the store lookup entirely.
        if (machinePolicyId == null)
            return await machinePolicyFactory.CreateEmpty(spaceId, cancellationToken);
        // The fallback runs only when the store returns null for an existing id.
        return await machinePolicyStore.GetAsync(machinePolicyId.Value, cancellationToken) 
               ?? await machinePolicyFactory.CreateEmpty(spaceId, cancellationToken);
    }
    
}
