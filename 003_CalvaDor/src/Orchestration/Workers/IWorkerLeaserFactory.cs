/*
 * Contract for obtaining per-pool worker leasers and tracking the workers leased through them.
 * Leasers are fetched by pool id, optionally with a deployment target. The factory can list all
 * leased workers, release them together, forget package workers named in an artifact map, and be
 * recreated against another IWorkerLeases.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.Workers
{
    public interface IWorkerLeaserFactory
    {
        /// <summary>
        /// This overload also takes the deployment target, so the chosen leaser can depend on the
        /// target as well as the pool.
        /// </summary>
        Task<IWorkerLeaser> GetLeaserForPool(WorkerPoolId workerPoolId, CancellationToken cancellationToken);
        Task<IWorkerLeaser> GetLeaserForPool(WorkerPoolId workerPoolId, ExecutionsDeploymentTarget target, CancellationToken cancellationToken);
        Task<bool> WouldLeaseBuiltInWorkerForPoolId(WorkerPoolId poolId, CancellationToken cancellationToken);
        Task<bool> WouldLeaseBuiltInWorkerForTarget(ExecutionsDeploymentTarget deploymentTarget, CancellationToken cancellationToken);
        bool HasPackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target);
        ExecutionsWorker? PackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target);
        /// <summary>
        /// Returned as a read-only set, so each worker appears at most once and callers cannot
        /// change the tracked collection through it.
        /// </summary>
        IReadOnlySet<ExecutionsWorker> GetAllLeasedWorkers();
        Task ReleaseAllWorkers(ITaskLog taskLog, CancellationToken cancellationToken);
        void ForgetPackageWorkers(AcquiredArtifactMap artifactMap);
        IWorkerLeaserFactory WithWorkerLeasesOverride(IWorkerLeases workerLeasesOverride);
    }
}
