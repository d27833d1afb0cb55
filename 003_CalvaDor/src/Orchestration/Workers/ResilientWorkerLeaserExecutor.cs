/*
 * Decides which leased worker, if any, an action should use for a deployment target, and keeps all
 * lease and tracking state in the injected IWorkerLeases. GetPackageWorker returns no worker when
 * the built-in worker would run the action. It returns an existing worker when one is already
 * tracked for the action and target, or when one can be reused under the lease cap. Otherwise it
 * returns LeaseWorkerArguments for the caller to lease with. After leasing, the caller passes the
 * result to ContinueToGetOrLeasePackageWorker, which records it so later calls find it. Lease keys
 * combine the resolved pool id with package identities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Serilog;

namespace CalvaDor.Orchestration.Workers;

public class ResilientWorkerLeaserExecutor : IResilientWorkerLeaserExecutor
{
    private readonly ServerTaskId serverTaskId;
    private readonly IWorkerLeases workerLeases;
    private readonly IWorkerPoolsProvider workerPoolsProvider;
    private readonly IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker;
    private readonly ILogger logger;
    private readonly MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeatureToggle;

    public ResilientWorkerLeaserExecutor(
        ITaskContext task,
        IWorkerLeases workerLeases,
        IWorkerPoolsProvider workerPoolsProvider,
        IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
        MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeatureToggle,
        ILogger logger) : this(task.TaskId.ToServerTaskId(), workerLeases, workerPoolsProvider, wouldLeaseBuiltInWorker, multiPackageStaticWorkerPoolLeaseKeyFeatureToggle, logger)
    {
    }

    /// <summary>
    /// This constructor is shared by the public constructor and by WithWorkerLeasesOverride, which
    /// reuses the already converted task id.
    /// </summary>
    ResilientWorkerLeaserExecutor(
        ServerTaskId serverTaskId,
        IWorkerLeases workerLeases,
        IWorkerPoolsProvider workerPoolsProvider,
        IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
        MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeatureToggle,
        ILogger logger)
    {
        this.serverTaskId = serverTaskId;
        this.workerLeases = workerLeases;
        this.multiPackageStaticWorkerPoolLeaseKeyFeatureToggle = multiPackageStaticWorkerPoolLeaseKeyFeatureToggle;
        this.logger = logger;
        this.workerPoolsProvider = workerPoolsProvider;
        this.wouldLeaseBuiltInWorker = wouldLeaseBuiltInWorker;
    }

    /// <summary>
    /// ToHashSet collapses a worker that was leased for several actions or targets into one entry.
    /// </summary>
    public IReadOnlySet<ExecutionsWorker> GetAllLeasedWorkers() => workerLeases.GetAllLeasedPackageWorkers().ToHashSet();

    /// <summary>
    /// Clears the acquired-artifact records for every pair of action id and worker, so a later
    /// deployment does not assume those workers still hold its packages.
    /// </summary>
    public void ForgetPackageWorkers(AcquiredArtifactMap artifactMap)
    {
        var packageWorkersById = workerLeases.ActionToPackageWorkers();
        foreach (var actionIdToPackageWorkers in packageWorkersById)
        {
            // For each action, forget the artifacts this worker should have, because this is only valid for this single deployment
            // which we are about to forget about
            foreach (var packageWorker in actionIdToPackageWorkers.Value.Values)
            {
                artifactMap.ForgetPackagesForMachine(actionIdToPackageWorkers.Key, packageWorker.Id);
            }
        }
    }

    /// <summary>
    /// The result has three shapes. (null, null) means the built-in worker runs the action.
    /// (worker, null) means an existing lease is used. (null, arguments) means the caller must
    /// lease a worker and then call ContinueToGetOrLeasePackageWorker.
    /// </summary>
    public async Task<(ExecutionsWorker? ActionWorker, LeaseWorkerArguments? LeaseWorkerArguments)> GetPackageWorker(
        string actionId,
        WorkerPoolId workerPoolIdOrNull,
        List<PackageIdentity> packagesIdsToConsiderForAcquisition,
        ExecutionsDeploymentTarget target,
        int workerLeaseCap,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Short circuit the leasing process if we would still lease the built in worker OR if we already leased a worker for this action and target
        // If we did already lease such a worker, return that same worker.
        if (await wouldLeaseBuiltInWorker.WouldRunOnBuiltInWorker(workerPoolIdOrNull, target, cancellationToken))
        {
            // This action type would select the builtin worker, no need to lease anything
            return (null, null);
        }
        // This per-action-and-target check runs before a lease key is built, so repeat calls
        // return the same worker without changing lease records.
        var possibleLeasedWorker = workerLeases.GetPackageWorkerForActionAndTarget(actionId, target);
        if (possibleLeasedWorker is not null)
        {
            return (possibleLeasedWorker, null);
        }

        var leaseKey = await BuildLeaseKey(workerPoolIdOrNull, packagesIdsToConsiderForAcquisition, target, cancellationToken);

        // Either a worker under workerLeaseCap comes back, or null together with the workers
        // already at the cap for this key.
        var (leasedWorkerDetails, workersAtLeaseCap) = workerLeases.GetReusablePackageWorkerUnderLeaseCap(leaseKey, workerLeaseCap);
        if (leasedWorkerDetails != null)
        {
            var worker = leasedWorkerDetails.ExecutionsWorker;
            logger.Verbose("Reusing leased worker {Worker} for lease key {LeaseKey}", worker, leaseKey);
            // Updating the lease under the key, then tracking the worker by action and target,
            // lets step 149 short-circuit the next call for this pair.
            workerLeases.Update(leaseKey, leasedWorkerDetails);
            workerLeases.TrackPackageWorkerForActionAndTarget(worker, actionId, target);

            return (worker, null);
        }

        if (workersAtLeaseCap.Length > 0)
        {
            logger.Verbose("Workers ({Workers}) are running at the lease cap of {LeaseCap} for lease key {Package}. Trying to lease a new worker...",
                string.Join(',', workersAtLeaseCap.Select(w => w.Name)),
                workerLeaseCap,
                leaseKey);
        }

        // The pool is resolved only when a new lease is needed, and each call fetches every worker
        // pool again.
        var workerPoolIdToUse = await ResolveWorkerPoolIdToUse(workerPoolIdOrNull, target, cancellationToken);
        // The workers at the cap travel with the lease key, so the leasing step knows which
        // workers under this key are already full.
        return (null, new LeaseWorkerArguments(serverTaskId, workerPoolIdToUse, workersAtLeaseCap, leaseKey));
    }

    /// <summary>
    /// The isWorkerAtLeaseCap flag only selects the log message; both paths record the lease under
    /// leaseKey and track the worker for actionId and target.
    /// </summary>
    public ExecutionsWorker ContinueToGetOrLeasePackageWorker(ExecutionsWorker worker, ExecutionsWorkerLease lease, bool isWorkerAtLeaseCap, LeaseKey leaseKey, string actionId, ExecutionsDeploymentTarget target, CancellationToken cancellationToken)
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

        return worker;
    }

    public ExecutionsWorker? PackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target) =>
        workerLeases.GetPackageWorkerForActionAndTarget(action.ActionId, target);

    /// <summary>
    /// A null action gives false. Otherwise the action must have a worker at all and also one for
    /// this target.
    /// </summary>
    public bool HasPackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target)
    {
        return action is not null && workerLeases.HasPackageWorkerForActionId(action.ActionId) && workerLeases.HasPackageWorkerForActionIdAndTarget(action.ActionId, target);
    }

    /// <summary>
    /// The pool-adjusted id here feeds only the lease key, while ResolveWorkerPoolIdToUse supplies
    /// the pool actually leased from.
    /// </summary>
    async Task<WorkerPoolId> MaybeTargetToPoolId(
        WorkerPoolId poolId,
        ExecutionsDeploymentTarget executionsDeploymentTarget,
        CancellationToken cancellationToken) =>
        (await workerPoolsProvider.GetAllWorkerPools(cancellationToken)).MaybeTargetToPoolId(poolId, executionsDeploymentTarget);

    public async Task<WorkerPoolId> ResolveWorkerPoolIdToUse(
        WorkerPoolId poolId,
        ExecutionsDeploymentTarget executionsDeploymentTarget,
        CancellationToken cancellationToken) =>
        (await workerPoolsProvider.GetAllWorkerPools(cancellationToken)).ResolveWorkerPoolIdToUse(poolId, executionsDeploymentTarget);

    /// <summary>
    /// With the toggle on, pool P and packages [B 2.0, A 1.0] give "P,A-1.0,B-2.0", and an empty
    /// list gives "P". With it off, only the first package is used and it is appended with no
    /// separator, giving "PB".
    /// </summary>
    async Task<LeaseKey> BuildLeaseKey(WorkerPoolId workerPoolIdOrNull, List<PackageIdentity> packagesIdsToConsiderForAcquisition,
        ExecutionsDeploymentTarget target, CancellationToken cancellationToken)
    {
        // A null list throws in both branches, before any pool lookup.
        ArgumentNullException.ThrowIfNull(packagesIdsToConsiderForAcquisition);

        // A null pool id becomes an empty prefix, so the key then starts with the separator or the
        // package id.
        var possiblyModifiedPoolId = (await MaybeTargetToPoolId(workerPoolIdOrNull, target, cancellationToken))?.Value ?? string.Empty;

        if (multiPackageStaticWorkerPoolLeaseKeyFeatureToggle.IsEnabled)
        {
            // Order the packages so that we get sequential lease keys
            var orderedPackages = packagesIdsToConsiderForAcquisition.OrderBy(p => p.Id);
            // OrderBy sorts by Id only and is stable, so packages sharing an Id keep their input
            // order in the key.
            var allPackages = string.Join(",", orderedPackages.Select(p => $"{p.Id}-{p.Version}"));
            return new(possiblyModifiedPoolId + (string.IsNullOrEmpty(allPackages) ? "" : "," + allPackages));
        }

        // FF is off, use old lease key generation.
        var packageId = packagesIdsToConsiderForAcquisition.FirstOrDefault()?.Id;
        // With the toggle off, an empty package list throws here because no package id exists to
        // key on.
        if (packageId == null)
            throw new ArgumentNullException(nameof(packageId));
        return new(possiblyModifiedPoolId + packageId);
    }

    /// <summary>
    /// A null override returns this same instance. Otherwise the copy shares everything except the
    /// lease store, so its lookups and updates go to the override.
    /// </summary>
    public IResilientWorkerLeaserExecutor WithWorkerLeasesOverride(IWorkerLeases? workerLeasesOverride)
    {
        if (workerLeasesOverride == null)
            return this;
        return new ResilientWorkerLeaserExecutor(serverTaskId, workerLeasesOverride, workerPoolsProvider, wouldLeaseBuiltInWorker, multiPackageStaticWorkerPoolLeaseKeyFeatureToggle, logger);
    }
}
