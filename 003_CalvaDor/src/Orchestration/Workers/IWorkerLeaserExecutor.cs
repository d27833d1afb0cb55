/*
 * Contract for choosing and leasing the worker that acquires packages for a deployment target.
 * GetPackageWorker returns a worker with its lease arguments, given an optional pool, the packages
 * to consider and a per-worker lease cap. ContinueToGetOrLeasePackageWorker carries on from a
 * found or missing worker and lease. The lookup methods report a worker already recorded for an
 * action and target. WithWorkerLeasesOverride yields an executor working against the supplied
 * IWorkerLeases.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.Workers
{
    public interface IWorkerLeaserExecutor
    {
        /// <summary>
        /// The worker and its lease arguments come back together as one tuple, so a caller can pass
        /// both on without a second lookup.
        /// </summary>
        Task<(ExecutionsWorker worker, LeaseWorkerArguments leaseWorkerArguments)> GetPackageWorker(string actionId,
                                                                                                     WorkerPoolId? workerPoolIdOrNull,
                                                                                                     List<PackageIdentity> packagesIdsToConsiderForAcquisition,
                                                                                                     ExecutionsDeploymentTarget target,
                                                                                                     int workerLeaseCap,
                                                                                                     ITaskLog taskLog,
                                                                                                     CancellationToken cancellationToken);

        /// <summary>
        /// Returns void, so the caller cannot await whatever it starts. Worker and lease are
        /// nullable to cover the case where neither exists yet.
        /// </summary>
        void ContinueToGetOrLeasePackageWorker(ExecutionsWorker? worker,
                                               ExecutionsWorkerLease? lease,
                                               bool isWorkerAtLeaseCap,
                                               LeaseKey leaseKey,
                                               string actionId,
                                               ExecutionsDeploymentTarget target,
                                               CancellationToken cancellationToken);
        /// <summary>
        /// The result is nullable; HasPackageWorkerForTarget answers the same question as a bool
        /// for the same action and target.
        /// </summary>
        public ExecutionsWorker? PackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target);
        bool HasPackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target);

        /// <summary>
        /// Both the input pool id and the result are nullable, so callers must still handle a null
        /// pool after resolution.
        /// </summary>
        Task<WorkerPoolId?> ResolveWorkerPoolIdToUse(WorkerPoolId? poolId, ExecutionsDeploymentTarget executionsDeploymentTarget, CancellationToken cancellationToken);
        IWorkerLeaserExecutor WithWorkerLeasesOverride(IWorkerLeases workerLeasesOverride);
    }
}
