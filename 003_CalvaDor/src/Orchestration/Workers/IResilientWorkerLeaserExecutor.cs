/*
 * Leases and tracks package workers for one deployment. Callers get or lease a worker per action
 * and target, look up or test for an existing one, resolve the worker pool to use, forget the
 * workers tied to an artifact map, and read a snapshot of all leased workers.
 * WithWorkerLeasesOverride returns an executor bound to other lease storage.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.Workers;

public interface IResilientWorkerLeaserExecutor
{
    /// <summary>
    /// Returns all the workers leased to this deployment across all steps. It's a snapshot at the time it was called
    /// </summary>
    IReadOnlySet<ExecutionsWorker> GetAllLeasedWorkers();

    void ForgetPackageWorkers(AcquiredArtifactMap artifactMap);

    /// <summary>
    /// Returns the lease arguments alongside the worker. The pool id may be null, and
    /// workerLeaseCap is given per call rather than held by the executor.
    /// </summary>
    Task<(ExecutionsWorker ActionWorker, LeaseWorkerArguments LeaseWorkerArguments)> GetPackageWorker(
        string actionId,
        WorkerPoolId? workerPoolIdOrNull,
        List<PackageIdentity> packagesIdsToConsiderForAcquisition,
        ExecutionsDeploymentTarget target,
        int workerLeaseCap,
        ITaskLog taskLog,
        CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous continuation that takes the results of an earlier lookup: the worker, an
    /// optional lease and key, and whether that worker is at its cap.
    /// </summary>
    ExecutionsWorker ContinueToGetOrLeasePackageWorker(
        ExecutionsWorker worker,
        ExecutionsWorkerLease? lease,
        bool isWorkerAtLeaseCap,
        LeaseKey? leaseKey,
        string actionId,
        ExecutionsDeploymentTarget target,
        CancellationToken cancellationToken);

    ExecutionsWorker PackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target);
    bool HasPackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target);

    Task<WorkerPoolId> ResolveWorkerPoolIdToUse(WorkerPoolId poolId, ExecutionsDeploymentTarget executionsDeploymentTarget, CancellationToken cancellationToken);

    IResilientWorkerLeaserExecutor WithWorkerLeasesOverride(IWorkerLeases workerLeasesOverride);
}
