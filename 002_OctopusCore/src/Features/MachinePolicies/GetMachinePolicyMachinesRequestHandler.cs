/*
 * Pages through the deployment targets assigned to one machine policy. The policy is loaded first.
 * Targets whose MachinePolicyId matches its Id are ordered by name, and one page is fetched along
 * with the total count. The targets are then turned into machine resources in a batch and wrapped
 * in a paginated collection routed to the policy's machines endpoint.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.MachinePolicies
{
    internal class GetMachinePolicyMachinesRequestHandler : IHandleRequest<GetMachinePolicyMachinesRequest, GetMachinePolicyMachinesResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly Mapping.Mappings.DeploymentTargetMappings.ICreateMachineResourceFromDeploymentTarget machineResourceCreator;

        public GetMachinePolicyMachinesRequestHandler(IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore, IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, Mapping.Mappings.DeploymentTargetMappings.ICreateMachineResourceFromDeploymentTarget machineResourceCreator)
        {
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.machineResourceCreator = machineResourceCreator;
        }

        public async Task<GetMachinePolicyMachinesResponse> Handle(GetMachinePolicyMachinesRequest request, CancellationToken cancellationToken)
        {
            // Skip falls back to 0 and take to 10 when absent. A request with neither returns the
            // first ten targets by name, while Skip 20 alone returns the 21st to 30th.
            var skip = request.Skip.GetValueOrDefault();
            var take = request.Take.GetValueOrDefault(10);

            // The filter below uses this loaded policy's Id rather than the raw request value, so
            // the target query depends on this lookup.
            var machinePolicy = await machinePolicyDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            var (machines, totalCount) = await deploymentTargetDocumentStore.Query()
                                                                            .Where(target => target.MachinePolicyId == machinePolicy.Id)
                                                                            .OrderBy(target => target.Name)
                                                                            .ToListWithCountAsync(skip, take, cancellationToken);

            // CreateMany maps the whole page in one awaited call. The anonymous object holding the
            // policy Id supplies the route value for the collection.
            return new GetMachinePolicyMachinesResponse((await machineResourceCreator.CreateMany(machines, cancellationToken))
                                                        .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).MachinePolicies.Machines, skip, take, totalCount, new {machinePolicy.Id}));
        }
    }
}
