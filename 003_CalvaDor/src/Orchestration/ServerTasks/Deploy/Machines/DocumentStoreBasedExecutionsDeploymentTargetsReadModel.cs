/*
 * Uncached deployment-targets read model. Each method runs one unit-of-work Execute over the
 * read-only DeploymentTarget document store, labelled with the method's name. Every document it
 * loads is converted with MapFromDeploymentTargetToExecutionsDeploymentTarget.Map, using the
 * injected endpoint service. The class holds no state besides its two injected dependencies. Every
 * call returns freshly mapped objects, so repeated lookups are left to a caching wrapper such as
 * CachingV2DeploymentTargetsReadModel.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Machines
{
    public class DocumentStoreBasedExecutionsDeploymentTargetsReadModel : IDeploymentTargetsReadModel
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IEndpointService endpointService;

        public DocumentStoreBasedExecutionsDeploymentTargetsReadModel(IUnitOfWorkExecutor unitOfWorkExecutor,
            IEndpointService endpointService)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.endpointService = endpointService;
        }


        public async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetAll(CancellationToken cancellationToken)
            => await unitOfWorkExecutor
                .Execute<IReadOnlyDocumentStore<DeploymentTarget, string>,
                    IReadOnlyCollection<ExecutionsDeploymentTarget>>(
                    async (store, ct) =>
                    {
                        // The store is wrapped with WithFullTableCache, giving a reason string,
                        // before querying every deployment target. Each call then maps the whole
                        // table into a new list.
                        return (await store.WithFullTableCache("ExecutionV2 pipeline loads all deployment targets")
                                .Query()
                                .ToListAsync(ct))
                            .Select(dt => MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(dt, endpointService))
                            .ToList();
                    },
                    cancellationToken,
                    "GetAll"
                );

        public async Task<ExecutionsDeploymentTarget?> GetOrNull(MachineId id, CancellationToken cancellationToken)
            => await unitOfWorkExecutor
                .Execute<IReadOnlyDocumentStore<DeploymentTarget, string>, ExecutionsDeploymentTarget?>(
                    async (store, ct) =>
                    {
                        // There is no null check here, so the possibly null document from
                        // GetOrNullAsync is handed straight to the mapper.
                        var deploymentTarget = await store.GetOrNullAsync(id.Value, ct);
                        return MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(deploymentTarget,
                            endpointService);
                    },
                    cancellationToken, "GetOrNull"
                );

        public async Task<IReadOnlyList<ExecutionsDeploymentTarget>> TryGetMany(IEnumerable<MachineId> ids,
            CancellationToken cancellationToken)
            => await unitOfWorkExecutor
                .Execute<IReadOnlyDocumentStore<DeploymentTarget, string>,
                    IReadOnlyList<ExecutionsDeploymentTarget>
                >(
                    async (store, ct) =>
                    {
                        // The ids are turned into a list of their string values before the query.
                        // The returned list holds one mapped target for each document the store
                        // returns.
                        var deploymentTargets = await store.TryGetManyAsync(ids.Select(i => i.Value).ToList(), ct);
                        return deploymentTargets
                            .Select(dt => MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(dt,
                                endpointService))
                            .ToList();
                    },
                    cancellationToken, "TryGetMany"
                );
    }
}
