/*
 * Gives one task access to the leaser of each worker pool and to its package-worker bookkeeping. A
 * null pool id resolves to the default pool, and lookups go through IWorkerLeaserService, which
 * throws for an unknown id. Package-worker queries go to an executor built over the same
 * IWorkerLeases this class holds, so both see the same leases. ReleaseAllWorkers discharges each
 * lease with its pool's leaser before clearing the store. WithWorkerLeasesOverride swaps the store
 * in both places together.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Serilog;

namespace CalvaDor.Orchestration.Workers;

public class WorkerLeaserFactory : IWorkerLeaserFactory
{
    readonly IWorkerLeaserService workerLeaserService;
    readonly IWorkerPoolsProvider workerPoolsProvider;
    readonly IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker;
    readonly IWorkerLeaserExecutor workerLeaserExecutor;
    readonly ITaskContext task;
    readonly IWorkerLeases workerLeases;

    /// <summary>
    /// The executor is created here over the same workerLeases passed in, which keeps the factory
    /// and executor in step.
    /// </summary>
    public WorkerLeaserFactory(ITaskContext task,
        IWorkerLeases workerLeases,
        IWorkerLeaserService workerLeaserService,
        IWorkerPoolsProvider workerPoolsProvider,
        IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
        ILogger logger)
        : this(workerLeaserService,
            workerPoolsProvider,
            wouldLeaseBuiltInWorker,
            new WorkerLeaserExecutor(task, workerLeases, workerPoolsProvider, wouldLeaseBuiltInWorker, logger),
            task,
            workerLeases)
    {
    }

    /// <summary>
    /// Takes an existing executor so the override path can pass an executor already bound to the
    /// new store.
    /// </summary>
    WorkerLeaserFactory(
        IWorkerLeaserService workerLeaserService,
        IWorkerPoolsProvider workerPoolsProvider,
        IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
        IWorkerLeaserExecutor workerLeaserExecutor,
        ITaskContext task,
        IWorkerLeases workerLeases)
    {
        this.workerLeaserService = workerLeaserService;
        this.workerPoolsProvider = workerPoolsProvider;
        this.wouldLeaseBuiltInWorker = wouldLeaseBuiltInWorker;
        this.workerLeaserExecutor = workerLeaserExecutor;
        this.task = task;
        this.workerLeases = workerLeases;
    }

    /// <summary>
    /// A null id is replaced by the default pool's id. Any other id goes to the service unchanged.
    /// </summary>
    public async Task<IWorkerLeaser> GetLeaserForPool(WorkerPoolId? workerPoolId, CancellationToken cancellationToken)
    {
        if (workerPoolId == null)
        {
            var defaultWorkerPoolId = await DefaultWorkerPoolId(cancellationToken);
            return await workerLeaserService.GetLeaserForResolvedPool(defaultWorkerPoolId, cancellationToken);
        }

        return await workerLeaserService.GetLeaserForResolvedPool(workerPoolId, cancellationToken);
    }

    async Task<WorkerPoolId> DefaultWorkerPoolId(CancellationToken cancellationToken)
    {
        var pools = await workerPoolsProvider.GetAllWorkerPools(cancellationToken);
        return pools.FindDefaultWorkerPool().Id.ToWorkerPoolId();
    }

    /// <summary>
    /// This overload lets the target take part in choosing the pool, through the executor's
    /// resolution, before the leaser lookup.
    /// </summary>
    public async Task<IWorkerLeaser> GetLeaserForPool(WorkerPoolId? workerPoolId, ExecutionsDeploymentTarget target, CancellationToken cancellationToken)
    {
        var resolvedPoolId = await workerLeaserExecutor.ResolveWorkerPoolIdToUse(workerPoolId, target, cancellationToken);
        return await workerLeaserService.GetLeaserForResolvedPool(resolvedPoolId, cancellationToken);
    }

    public async Task<bool> WouldLeaseBuiltInWorkerForPoolId(WorkerPoolId? workerPoolIdOrNull, CancellationToken cancellationToken)
    {
        // Resolves the default pool the same way as DefaultWorkerPoolId, then asks that pool's
        // leaser.
        var workerPoolId = workerPoolIdOrNull ?? (await workerPoolsProvider.GetAllWorkerPools(cancellationToken)).FindDefaultWorkerPool().Id.ToWorkerPoolId();
        var workerLeaser = await workerLeaserService.GetLeaserForResolvedPool(workerPoolId, cancellationToken);
        return await workerLeaser.WouldLeaseBuiltInWorker(cancellationToken);
    }

    public async Task<bool> WouldLeaseBuiltInWorkerForTarget(ExecutionsDeploymentTarget deploymentTarget, CancellationToken cancellationToken)
    {
        // No pool id is passed, so the answer depends only on the target and the check's own
        // rules.
        return await wouldLeaseBuiltInWorker.WouldRunOnBuiltInWorker(null, deploymentTarget, cancellationToken);
    }

    public bool HasPackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target)
    {
        return workerLeaserExecutor.HasPackageWorkerForTarget(action, target);
    }

    public ExecutionsWorker? PackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target)
    {
        return workerLeaserExecutor.PackageWorkerForTarget(action, target);
    }

    public IReadOnlySet<ExecutionsWorker> GetAllLeasedWorkers()
    {
        // Turning the result into a set collapses a worker that appears in several leases into one
        // entry, according to ExecutionsWorker equality.
        return workerLeases.GetAllLeasedPackageWorkers().ToHashSet();
    }

    /// <summary>
    /// Gives every package-worker lease back to the leaser of its own pool, then forgets them all;
    /// does nothing when no package workers were leased.
    /// </summary>
    public async Task ReleaseAllWorkers(ITaskLog taskLog, CancellationToken cancellationToken)
    {
        if (!workerLeases.HasPackageWorkers()) return;

        // Only the message depends on whether the task is paused. The release happens either way.
        taskLog.Verbose(task.IsPaused()
            ? "Releasing workers that required packages until after manual intervention."
            : "Releasing workers that required packages.");

        foreach (var lease in workerLeases.GetAllPackageWorkerLeases())
        {
            // Each lease is returned to the leaser of the pool it came from. A null PoolId falls
            // back to the default pool.
            var leaser = await GetLeaserForPool(lease.PoolId, cancellationToken);
            await leaser.Discharge(lease.Id, lease.WorkerId, taskLog, cancellationToken);
        }

        // Reached only after every discharge succeeds. If one throws, the store keeps all its
        // leases, including those already discharged.
        workerLeases.Clear();
    }

    /// <summary>
    /// For each action, drops the recorded packages of every worker mapped to that action from the
    /// artifact map. It leaves the leases themselves untouched.
    /// </summary>
    public void ForgetPackageWorkers(AcquiredArtifactMap artifactMap)
    {
        foreach (var (action, workers) in workerLeases.ActionToPackageWorkers())
        {
            foreach (var worker in workers.Values)
            {
                artifactMap.ForgetPackagesForMachine(action, worker.Id);
            }
        }
    }

    /// <summary>
    /// A null override keeps this instance; otherwise the new factory and its executor both work
    /// against the override.
    /// </summary>
    public IWorkerLeaserFactory WithWorkerLeasesOverride(IWorkerLeases workerLeasesOverride)
    {
        if (workerLeasesOverride == null)
            return this;

        return new WorkerLeaserFactory(workerLeaserService,
            workerPoolsProvider,
            wouldLeaseBuiltInWorker,
            workerLeaserExecutor.WithWorkerLeasesOverride(workerLeasesOverride),
            task,
            workerLeasesOverride);
    }
}
