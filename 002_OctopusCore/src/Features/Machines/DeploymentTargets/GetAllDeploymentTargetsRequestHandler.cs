/*
 * Returns machine resources for deployment targets, optionally limited to the requested ids and a
 * thumbprint, sorted by name. The resource creator turns the stored targets into resources in one
 * batch call.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentTargets;
using Octopus.Core.Model.Machines.DeploymentTargets;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    internal class GetAllDeploymentTargetsRequestHandler
        : IHandleRequest<GetAllDeploymentTargetsRequest, GetAllDeploymentTargetsResponse>
    {
        private readonly ICreateMachineResourceFromDeploymentTarget resourceCreator;
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public GetAllDeploymentTargetsRequestHandler(ICreateMachineResourceFromDeploymentTarget resourceCreator,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.resourceCreator = resourceCreator;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public async Task<GetAllDeploymentTargetsResponse> Handle(GetAllDeploymentTargetsRequest request, CancellationToken cancellationToken)
        {

            // The id filter is applied in the store query. The thumbprint filter and name ordering
            // run in memory on the loaded list.
            var machines = (await deploymentTargetDocumentStore
                    .Query()
                    .FilterByIds(request.Ids)
                    .ToListAsync(cancellationToken))
                .FilterByThumbprint(request.Thumbprint)
                .OrderBy(x => x.Name)
                .ToArray();
            // All matching targets are passed to CreateMany together rather than converted one by
            // one.
            return new GetAllDeploymentTargetsResponse(await resourceCreator.CreateMany(machines, cancellationToken));
        }
    }
}
