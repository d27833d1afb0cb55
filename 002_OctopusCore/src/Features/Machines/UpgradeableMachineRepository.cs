/*
 * Looks up enabled deployment targets and workers that match an upgrade filter. It chains the
 * machine query helpers onto each read-only document store and runs the query into a list. The two
 * filter classes carry the criteria, and any field left unset keeps its helper from narrowing the
 * query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Machines
{
    /// <summary>
    /// Both queries have the same shape and differ only in the location filter: environment for
    /// targets and worker pool for workers.
    /// </summary>
    public class UpgradeableMachineRepository : IUpgradeableMachineRepository
    {
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;

        public UpgradeableMachineRepository(
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<Worker, string> workerDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<List<DeploymentTarget>> GetUpgradeableDeploymentTargets(UpgradeableDeploymentTargetsFilter filter, CancellationToken cancellationToken)
        {
            // Disabled targets are excluded before any optional filter. The upgrade-status filter
            // comes last, so every per-status branch it builds already carries the earlier
            // conditions. ToListAsync is the step that runs the query.
            return await deploymentTargetDocumentStore
                .Query()
                .Where(x => !x.IsDisabled)
                .WhereHaveSpaceId(filter.SpaceId)
                .WhereHaveMachineIds(filter.MachineIds)
                .WhereInEnvironment(filter.EnvironmentId)
                .WhereHaveMachinePolicy(filter.MachinePolicyId)
                .WhereHaveUpgradeStatus(filter.UpgradeLevel)
                .ToListAsync(cancellationToken);
        }

        public async Task<List<Worker>> GetUpgradeableWorkers(UpgradeableWorkersFilter filter, CancellationToken cancellationToken)
        {
            // Same chain as for targets, with the worker pool in place of the environment.
            return await workerDocumentStore
                .Query()
                .Where(x => !x.IsDisabled)
                .WhereHaveSpaceId(filter.SpaceId)
                .WhereHaveMachineIds(filter.MachineIds)
                .WhereInWorkerPool(filter.WorkerPoolId)
                .WhereHaveMachinePolicy(filter.MachinePolicyId)
                .WhereHaveUpgradeStatus(filter.UpgradeLevel)
                .ToListAsync(cancellationToken);
        }
    }

    public class UpgradeableDeploymentTargetsFilter
    {
        public SpaceId SpaceId { get; set; }
        /// <summary>
        /// Defaults to an empty array, which WhereHaveMachineIds treats as no id restriction.
        /// </summary>
        public string[] MachineIds { get; set; } = System.Array.Empty<string>();
        public Model.MachinePolicies.MachinePolicyId MachinePolicyId { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        /// <summary>
        /// A filter built without a level matches only what WhereHaveUpgradeStatus selects for
        /// UpgradeRequired.
        /// </summary>
        public UpgradeLevel UpgradeLevel { get; set; } = UpgradeLevel.UpgradeRequired;
    }

    public class UpgradeableWorkersFilter
    {
        public SpaceId SpaceId { get; set; }
        public string[] MachineIds { get; set; } = System.Array.Empty<string>();
        public Model.MachinePolicies.MachinePolicyId MachinePolicyId { get; set; }
        public WorkerPoolId WorkerPoolId { get; set; }
        public UpgradeLevel UpgradeLevel { get; set; } = UpgradeLevel.UpgradeRequired;
    }
}
