/*
 * Works out, for one action on one deployment target, which worker should fetch that action's
 * packages, and records the leases that result in the shared IWorkerLeases store. GetPackageWorker
 * checks four cases in order: a built-in worker, a worker already tracked for the action and
 * target, a reusable lease under the cap, and otherwise a request to lease a new worker. For that
 * last case it hands back LeaseWorkerArguments. The caller then reports the leased worker through
 * ContinueToGetOrLeasePackageWorker, which records it so that later lookups find it. Each pool
 * resolution fetches the full pool list from IWorkerPoolsProvider.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Serilog;

namespace CalvaDor.Orchestration.Workers;

public class WorkerLeaserExecutor : IWorkerLeaserExecutor
{
    readonly ServerTaskId serverTaskId;
    readonly IWorkerLeases workerLeases;
    readonly IWorkerPoolsProvider workerPoolsProvider;
    readonly IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker;
    readonly ILogger logger;

    /// <summary>
    /// Takes the task id from the task context once, so every lease argument built by this instance
    /// carries that id.
    /// </summary>
    public WorkerLeaserExecutor(ITaskContext task, IWorkerLeases workerLeases, IWorkerPoolsProvider workerPoolsProvider, IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker, ILogger logger)
        : this(task.TaskId.ToServerTaskId(), workerLeases, workerPoolsProvider, wouldLeaseBuiltInWorker, logger)
    {
    }

    /// <summary>
    /// Used directly by WithWorkerLeasesOverride so that a copy keeps the same task id and
    /// collaborators.
    /// </summary>
    WorkerLeaserExecutor(ServerTaskId serverTaskId,
        IWorkerLeases workerLeases,
        IWorkerPoolsProvider workerPoolsProvider,
        IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
        ILogger logger)
    {
        this.serverTaskId = serverTaskId;
        this.workerLeases = workerLeases;
        this.logger = logger;
        this.workerPoolsProvider = workerPoolsProvider;
        this.wouldLeaseBuiltInWorker = wouldLeaseBuiltInWorker;
    }

    /// <summary>
    /// The tuple encodes three outcomes: (null, null) means the built-in worker runs it, (worker,
    /// null) means an existing worker is reused, and (null, args) means the caller must lease a new
    /// worker using args.
    /// </summary>
    public async Task<(ExecutionsWorker? worker, LeaseWorkerArguments? leaseWorkerArguments)> GetPackageWorker(string actionId,
        WorkerPoolId? workerPoolIdOrNull,
        List<PackageIdentity> packagesIdsToConsiderForAcquisition,
        ExecutionsDeploymentTarget target,
        int workerLeaseCap,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Checked first, so a built-in run never touches the lease store or builds a lease key.
        if (await wouldLeaseBuiltInWorker.WouldRunOnBuiltInWorker(workerPoolIdOrNull, target, cancellationToken))
            return (null, null);

        // A worker already tracked for this exact action and target wins without extending or
        // updating any lease.
        var workerForAction = workerLeases.GetPackageWorkerForActionAndTarget(actionId, target);
        if (workerForAction != null)
            return (workerForAction, null);

        var leaseKey = await BuildLeaseKey(workerPoolIdOrNull, packagesIdsToConsiderForAcquisition, target, cancellationToken);

        // Returns either a lease under the cap or, when none qualifies, the workers that have
        // reached the cap. Those workers go into the lease arguments so the new lease can take
        // them into account.
        var (leased, workersAtLeaseCap) = workerLeases.GetReusablePackageWorkerUnderLeaseCap(leaseKey, workerLeaseCap);

        if (leased != null)
        {
            var worker = leased.ExecutionsWorker;
            logger.Verbose("Reusing leased worker {Worker} for lease key {LeaseKey}", worker, leaseKey);
            // The update and the tracking must both happen. Without tracking, the next call for
            // the same action and target would skip the early return and search leases again.
            workerLeases.Update(leaseKey, leased);
            workerLeases.TrackPackageWorkerForActionAndTarget(worker, actionId, target);
            return (worker, null);
        }

        if (workersAtLeaseCap.Any())
            logger.Verbose("Workers ({Workers}) are running at the lease cap of {LeaseCap} for lease key {Package}. Trying to lease a new worker...", string.Join(',', workersAtLeaseCap.Select(w => w.Name)), workerLeaseCap, leaseKey);

        // Unlike the key built earlier, this always yields a concrete pool id, because
        // LeaseWorkerArguments needs one.
        var poolId = await ResolveWorkerPoolIdToUse(workerPoolIdOrNull, target, cancellationToken);
        var leaseArgs = new LeaseWorkerArguments(serverTaskId, poolId, workersAtLeaseCap, leaseKey);
        return (null, leaseArgs);
    }

    /// <summary>
    /// isWorkerAtLeaseCap only changes the log message. Both paths store the lease under leaseKey
    /// and track the worker, so a later GetPackageWorker for this action and target returns it
    /// early.
    /// </summary>
    public void ContinueToGetOrLeasePackageWorker(ExecutionsWorker worker,
        ExecutionsWorkerLease lease,
        bool isWorkerAtLeaseCap,
        LeaseKey leaseKey,
        string actionId,
        ExecutionsDeploymentTarget target,
        CancellationToken cancellationToken)
    {
        if (isWorkerAtLeaseCap)
        {
            logger.Verbose("No workers available to lease for lease key [{LeaseKey}]. Reusing worker {Worker}", leaseKey, worker.Name);
        }
        else
        {
            logger.Verbose("Leasing new worker {Worker} for lease key {LeaseKey}", worker.Name, leaseKey);
        }

        workerLeases.Update(leaseKey, new LeasedPackageWorkerDetails(lease, worker));
        workerLeases.TrackPackageWorkerForActionAndTarget(worker, actionId, target);
    }

    public ExecutionsWorker? PackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target)
    {
        return workerLeases.GetPackageWorkerForActionAndTarget(action.ActionId, target);
    }

    public bool HasPackageWorkerForTarget(PlannedAction? action, ExecutionsDeploymentTarget target)
    {
        if (action == null)
            return false;

        // Both checks must pass. A worker tracked for the action on a different target gives
        // false.
        return workerLeases.HasPackageWorkerForActionId(action.ActionId)
               && workerLeases.HasPackageWorkerForActionIdAndTarget(action.ActionId, target);
    }

    /// <summary>
    /// May give null, which BuildLeaseKey turns into an empty pool part of the key.
    /// </summary>
    async Task<WorkerPoolId?> MaybeTargetToPoolId(WorkerPoolId? poolId, ExecutionsDeploymentTarget executionsDeploymentTarget, CancellationToken cancellationToken)
    {
        var pools = await workerPoolsProvider.GetAllWorkerPools(cancellationToken);
        return pools.MaybeTargetToPoolId(poolId, executionsDeploymentTarget);
    }
    
    public async Task<WorkerPoolId> ResolveWorkerPoolIdToUse(WorkerPoolId? poolId, ExecutionsDeploymentTarget executionsDeploymentTarget, CancellationToken cancellationToken)
    {
        var pools = await workerPoolsProvider.GetAllWorkerPools(cancellationToken);
        return pools.ResolveWorkerPoolIdToUse(poolId, executionsDeploymentTarget);
    }

    /// <summary>
    /// Build a lease key that will be used by build information receivers to determine if a lease can be reused.
    /// Each combination of package id and version may be leased for re-use.
    /// There is a unique worker for each lease that can be re-used.
    /// People can specify a size of lease to limit the max amount of leases that can be re-used before a new lease will be acquired.
    /// </summary>
    async Task<LeaseKey> BuildLeaseKey(WorkerPoolId? workerPoolIdOrNull, List<PackageIdentity> packagesIdsToConsiderForAcquisition, ExecutionsDeploymentTarget target, CancellationToken cancellationToken)
    {
        // A null list throws here, while an empty list is allowed and gives a key with only the
        // pool part.
        ArgumentNullException.ThrowIfNull(packagesIdsToConsiderForAcquisition, nameof(packagesIdsToConsiderForAcquisition));

        var poolId = (await MaybeTargetToPoolId(workerPoolIdOrNull, target, cancellationToken))
            ?.Value;
        poolId ??= string.Empty;

        // Sorting by Id makes the key independent of input order. For example, pool
        // "WorkerPools-1" with [B 2.0, A 1.0] gives "WorkerPools-1,A-1.0,B-2.0". With no pool and
        // [A 1.0], the key is ",A-1.0".
        var sortedPackagesIdsToConsiderForAcquisition = packagesIdsToConsiderForAcquisition.OrderBy(p => p.Id);
        var packageKey = string.Join(",", sortedPackagesIdsToConsiderForAcquisition.Select(p => $"{p.Id}-{p.Version}"));
        return new LeaseKey(poolId + (string.IsNullOrEmpty(packageKey) ? "" : "," + packageKey));
    }

    /// <summary>
    /// A null override returns this same instance. Otherwise the copy differs only in the lease
    /// store it reads and writes.
    /// </summary>
    public IWorkerLeaserExecutor WithWorkerLeasesOverride(IWorkerLeases workerLeasesOverride)
    {
        if (workerLeasesOverride == null)
            return this;

        return new WorkerLeaserExecutor(serverTaskId,
            workerLeasesOverride,
            workerPoolsProvider,
            wouldLeaseBuiltInWorker,
            logger);
    }
}
