/*
 * Hands out one worker leaser per worker pool and keeps track of the package workers leased during
 * a task. On first use it loads every worker pool once, under a semaphore, and maps each pool to a
 * leaser. Calls that take a deployment target first resolve the effective pool id from the loaded
 * pools and then use that pool's leaser. Package worker leasing tries, in order, the worker
 * already tracked for the action and target, then a reusable worker under the lease cap for a key
 * built from the pool and packages, and only then a new lease. All lease bookkeeping lives in the
 * injected IWorkerLeases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers.Dynamic;
using Octopus.Shared;
using Serilog;

namespace CalvaDor.Orchestration.Workers
{
    public class FROZEN_WorkerLeaserFactory : IWorkerLeaserFactory
    {
        readonly ITaskContext task;
        readonly IWorkerLeases workerLeases;
        readonly WorkerLeaser.Factory workerLeaserFactory;
        readonly DefaultWorkerLeaser.Factory defaultWorkerLeaserFactory;
        readonly DynamicWorkerLeaser.Factory dynamicWorkerLeaserFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IEndpointService endpointService;
        readonly ILogger logger;
        readonly MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeatureToggle;
        /// <summary>
        /// Maps pool id to leaser. PrepareAllLeasers fills it once, and a later pool with the same
        /// id overwrites an earlier one. Every read goes through EnsureLeasersPrepared first.
        /// </summary>
        readonly Dictionary<WorkerPoolId, IWorkerLeaser> leasers = new Dictionary<WorkerPoolId, IWorkerLeaser>();
        /// <summary>
        /// Guards the one-time load. The volatile flag gives a lock-free fast path once it is set,
        /// so the lock is only taken while the flag is still false.
        /// </summary>
        readonly SemaphoreSlim initializationLock = new(1, 1);
        volatile bool leasersInitialized = false;

        public FROZEN_WorkerLeaserFactory(
            ITaskContext task,
            IWorkerLeases workerLeases,
            WorkerLeaser.Factory workerLeaserFactory,
            DefaultWorkerLeaser.Factory defaultWorkerLeaserFactory,
            DynamicWorkerLeaser.Factory dynamicWorkerLeaserFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IEndpointService endpointService,
            MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeatureToggle,
            ILogger logger)
        {
            this.task = task;
            this.workerLeases = workerLeases;
            this.workerLeaserFactory = workerLeaserFactory;
            this.defaultWorkerLeaserFactory = defaultWorkerLeaserFactory;
            this.dynamicWorkerLeaserFactory = dynamicWorkerLeaserFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.endpointService = endpointService;
            this.multiPackageStaticWorkerPoolLeaseKeyFeatureToggle = multiPackageStaticWorkerPoolLeaseKeyFeatureToggle;
            this.logger = logger;
            this.endpointService = endpointService;
        }

        /// <summary>
        /// A null pool id falls back to the default pool's leaser. An id that matches no loaded
        /// pool raises a ControlledFailureException instead of returning null.
        /// </summary>
        public async Task<IWorkerLeaser> GetLeaserForPool(WorkerPoolId? workerPoolId, CancellationToken cancellationToken)
        {
            await EnsureLeasersPrepared(cancellationToken);

            if (workerPoolId == null)
            {
                return await DefaultWorkerLeaser(cancellationToken);
            }

            if (leasers.TryGetValue(workerPoolId, out var workerLeaser))
            {
                return workerLeaser;
            }

            throw new ControlledFailureException($"Unable to find a pool with ID {workerPoolId}.  " +
                                                 "A step in this process is configured to execute in a " +
                                                 "pool that does not exist. " +
                                                 "Configure your steps to target other worker pools, or configure one of your worker pools as the default and remove the specific pool. " +
                                                 $"Learn about [workers]({Octopus.Shared.Links.OctoLink.Create("OnboardingWorkersLearnMore")}).");
        }

        /// <summary>
        /// Looks up the default pool among the loaded pools and indexes the map directly with its
        /// id, so a missing key throws KeyNotFoundException.
        /// </summary>
        public async Task<IWorkerLeaser> DefaultWorkerLeaser(CancellationToken cancellationToken)
        {
            var allWorkerPools = await GetAllWorkerPools(cancellationToken);
            var defaultWorkerPool = allWorkerPools.FindDefaultWorkerPool();

            return leasers[defaultWorkerPool.Id.ToWorkerPoolId()];
        }

        /// <summary>
        /// The loaded pools' MaybeTargetToPoolId extension picks the pool id from the requested id
        /// and the target. A null result again means the default pool.
        /// </summary>
        public async Task<IWorkerLeaser> GetLeaserForPool(WorkerPoolId? workerPoolId, ExecutionsDeploymentTarget target, CancellationToken cancellationToken)
        {
            var pooId = await MaybeTargetToPoolId(workerPoolId, target, cancellationToken);
            return await GetLeaserForPool(pooId, cancellationToken);
        }

        public async Task<bool> WouldLeaseBuiltInWorker(WorkerPoolId? poolId, ExecutionsDeploymentTarget target, CancellationToken cancellationToken)
        {
            var leaser = await GetLeaserForPool(poolId, target, cancellationToken);
            return await leaser.WouldLeaseBuiltInWorker(cancellationToken);
        }

        public async Task<bool> WouldLeaseBuiltInWorkerForPoolId(WorkerPoolId? poolId, CancellationToken cancellationToken)
        {
            var leaser = await GetLeaserForPool(poolId, cancellationToken);
            return await leaser.WouldLeaseBuiltInWorker(cancellationToken);
        }

        public async Task<bool> WouldLeaseBuiltInWorkerForTarget(ExecutionsDeploymentTarget deploymentTarget, CancellationToken cancellationToken)
        {
            // No pool id is passed, so the choice rests on the target and the default pool alone.
            return await WouldLeaseBuiltInWorker(null, deploymentTarget, cancellationToken);
        }

        /// <summary>
        /// Returns before logging when no package workers are held. Each lease is discharged one at
        /// a time through the leaser of the pool it came from. The lease store is cleared only
        /// after every discharge has returned, so an exception leaves it uncleared.
        /// </summary>
        public async Task ReleaseAllWorkers(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (!workerLeases.HasPackageWorkers()) return;

            // Only the log wording changes while the task is paused for manual intervention; the
            // release is the same.
            if (task.IsPaused())
            {
                taskLog.Verbose("Releasing workers that required packages until after manual intervention.");
            }
            else
            {
                taskLog.Verbose("Releasing workers that required packages.");
            }

            foreach (ExecutionsWorkerLease lease in workerLeases.GetAllPackageWorkerLeases())
            {
                var leaser = await GetLeaserForPool(lease.PoolId, cancellationToken);
                await leaser.Discharge(lease.Id, lease.WorkerId, taskLog, cancellationToken);
            }

            workerLeases.Clear();
        }

        /// <summary>
        /// Leases a worker and maps it with the endpoint service. Unlike GetOrLeasePackageWorker,
        /// this method records nothing in workerLeases, so the caller holds the returned lease.
        /// </summary>
        public async Task<(WorkerTaskLease, ExecutionsWorker)> LeaseWorkerFromPool(WorkerPoolId? workerPoolIdOrNull,
                                                                                   ExecutionsDeploymentTarget target,
                                                                                   string taskId,
                                                                                   ILog taskLog,
                                                                                   CancellationToken cancellationToken)
        {
            var poolId = await MaybeTargetToPoolId(workerPoolIdOrNull, target, cancellationToken);
            var leaser = await GetLeaserForPool(poolId, cancellationToken);

            (WorkerTaskLease lease, Worker worker) = await leaser.TryLeaseWorker(task.TaskId, taskLog, cancellationToken);

            return (lease, MapFromWorkerToExecutionsWorker.Map(worker, endpointService));
        }

        /// <summary>
        /// A null override returns this same instance. Otherwise the new factory shares every
        /// dependency except the lease store. It also starts with its own empty leaser map and
        /// flag, so it reloads the pools on first use.
        /// </summary>
        public IWorkerLeaserFactory WithWorkerLeasesOverride(IWorkerLeases workerLeasesOverride)
        {
            if (workerLeasesOverride == null)
            {
                return this;
            }

            return new FROZEN_WorkerLeaserFactory(task,
                                           workerLeasesOverride,
                                           workerLeaserFactory,
                                           defaultWorkerLeaserFactory,
                                           dynamicWorkerLeaserFactory,
                                           unitOfWorkExecutor,
                                           endpointService,
                                           multiPackageStaticWorkerPoolLeaseKeyFeatureToggle,
                                           logger);
        }

        public IReadOnlySet<ExecutionsWorker> GetAllLeasedWorkers()
        {
            // Workers leased for several actions appear once in the set, by ExecutionsWorker
            // equality.
            return workerLeases.GetAllLeasedPackageWorkers().ToHashSet();
        }

        /// <summary>
        /// For each action and each package worker tracked for it, drops that worker's packages
        /// from the artifact map for that action. The leases themselves are kept.
        /// </summary>
        public void ForgetPackageWorkers(AcquiredArtifactMap artifactMap)
        {
            foreach ((string action, var workers) in workerLeases.ActionToPackageWorkers())
            {
                foreach (ExecutionsWorker worker in workers.Values)
                {
                    artifactMap.ForgetPackagesForMachine(action, worker.Id);
                }
            }
        }

        /// <summary>
        /// Returns null when the resolved pool would use the built-in worker, because no package
        /// worker is needed then. Otherwise it prefers, in order: the worker already tracked for
        /// this action and target, a leased worker that can take the lease key again under
        /// workerLeaseCap, and finally a fresh lease from the pool.
        /// </summary>
        public async Task<ExecutionsWorker?> GetOrLeasePackageWorker(
            string actionId,
            WorkerPoolId? workerPoolId,
            List<PackageIdentity> packagesIdsToConsiderForAcquisition,
            ExecutionsDeploymentTarget target,
            int workerLeaseCap,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            var aPoolId = await MaybeTargetToPoolId(workerPoolId, target, cancellationToken);
            var leaser = await GetLeaserForPool(aPoolId, cancellationToken);

            if (await leaser.WouldLeaseBuiltInWorker(cancellationToken))
                return null;

            // Reusing the action's own worker keeps repeated calls for one action and target on
            // the same machine, without touching the cap bookkeeping.
            var existingWorkerForAction = workerLeases.GetPackageWorkerForActionAndTarget(actionId, target);
            if (existingWorkerForAction != null)
            {
                return existingWorkerForAction;
            }

            // The original pool id is passed here, and BuildLeaseKey resolves it against the
            // target again.
            var leaseKey = await BuildLeaseKey(workerPoolId, packagesIdsToConsiderForAcquisition, target, cancellationToken);

            (LeasedPackageWorkerDetails? leasedPackageWorkerDetails, ExecutionsWorker[] workersAtLeaseCap) = workerLeases.GetReusablePackageWorkerUnderLeaseCap(leaseKey, workerLeaseCap);

            // A non-null details value is a leased worker that can take this key again; its entry
            // is refreshed and it is tied to this action and target.
            if (leasedPackageWorkerDetails != null)
            {
                var foundWorker = leasedPackageWorkerDetails.ExecutionsWorker;
                logger.Verbose("Reusing leased worker {Worker} for lease key {LeaseKey}", foundWorker, leaseKey);
                workerLeases.Update(leaseKey, leasedPackageWorkerDetails);
                workerLeases.TrackPackageWorkerForActionAndTarget(foundWorker, actionId, target);
                return foundWorker;
            }

            if (workersAtLeaseCap.Any())
            {
                logger.Verbose("Workers ({Workers}) are running at the lease cap of {LeaseCap} for lease key {Package}. Trying to lease a new worker...",
                               string.Join(',', workersAtLeaseCap.Select(w => w.Name)),
                               workerLeaseCap,
                               leaseKey);
            }

            (WorkerTaskLease workerTaskLease, Worker worker) = await leaser.TryLeaseWorker(task.TaskId, taskLog, cancellationToken);

            var leasedWorker = new ExecutionsWorkerLease(workerTaskLease.Id, workerTaskLease.PoolId.ToWorkerPoolId(), workerTaskLease.WorkerId);
            var executionsWorker = MapFromWorkerToExecutionsWorker.Map(worker, endpointService);

            // The pool may hand back a worker that is already at the cap. That case is logged as
            // reuse but is stored exactly like a new lease.
            if (workersAtLeaseCap.Contains(executionsWorker))
            {
                logger.Verbose("No workers available to lease for lease key [{LeaseKey}]. Reusing worker {Worker}",
                               leaseKey,
                               worker.Name);
            }
            else
            {
                logger.Verbose("Leasing new worker {Worker} for lease key {LeaseKey}",
                               worker.Name,
                               leaseKey);
            }

            // The worker is stored under the key with its new lease and then tied to the action
            // and target, so the early lookup finds it on the next call.
            workerLeases.Update(leaseKey, new LeasedPackageWorkerDetails(leasedWorker, executionsWorker));
            workerLeases.TrackPackageWorkerForActionAndTarget(executionsWorker, actionId, target);
            return executionsWorker;
        }

        public ExecutionsWorker? PackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target)
        {
            return workerLeases.GetPackageWorkerForActionAndTarget(action.ActionId, target);
        }

        /// <summary>
        /// Short-circuits on a null action, then checks the action id alone before the action and
        /// target pair.
        /// </summary>
        public bool HasPackageWorkerForTarget(PlannedAction action, ExecutionsDeploymentTarget target)
        {
            return action != null &&
                   workerLeases.HasPackageWorkerForActionId(action.ActionId) &&
                   workerLeases.HasPackageWorkerForActionIdAndTarget(action.ActionId, target);
        }

        /// <summary>
        /// Runs inside a unit of work against the read-only worker pool store and reads every pool
        /// through the full table cache. The switch tests ISupportDynamicWorkers first, so a
        /// dynamic pool gets a dynamic leaser even when it is the default; other pools get the
        /// default or plain leaser by IsDefault.
        /// </summary>
        async Task PrepareAllLeasers(CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<WorkerPool, string>>(
                async (workerPoolDocumentStore, ct) =>
                {
                    var allWorkerPools = await workerPoolDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);

                    foreach (var leaser in allWorkerPools.Select<WorkerPool, IWorkerLeaser>(p => p switch
                             {
                                 ISupportDynamicWorkers supportDynamicWorkerPool => dynamicWorkerLeaserFactory(supportDynamicWorkerPool),
                                 _ => p.IsDefault ? defaultWorkerLeaserFactory(p) : workerLeaserFactory(p)
                             }))
                    {
                        // Keyed by the id read back from the leaser's own pool.
                        leasers[leaser.Pool.Id.ToWorkerPoolId()] = leaser;
                    }
                }, cancellationToken);
        }

        /// <summary>
        /// Overload for a plain DeploymentTarget: it maps the target to an
        /// ExecutionsDeploymentTarget and then resolves as below.
        /// </summary>
        async Task<WorkerPoolId?> MaybeTargetToPoolId(WorkerPoolId? poolId, DeploymentTarget target, CancellationToken cancellationToken)
        {
            var executionsDeploymentTarget = MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(target, endpointService);
            return await MaybeTargetToPoolId(poolId, executionsDeploymentTarget, cancellationToken);
        }

        async Task<WorkerPoolId?> MaybeTargetToPoolId(WorkerPoolId? poolId, ExecutionsDeploymentTarget executionsDeploymentTarget, CancellationToken cancellationToken)
        {
            var pools = await GetAllWorkerPools(cancellationToken);
            var workerPoolId = pools.MaybeTargetToPoolId(poolId, executionsDeploymentTarget);
            return workerPoolId;
        }

        /// <summary>
        /// The pool list is rebuilt from the leasers, so it holds only the pools loaded on first
        /// use. Pools added later are not seen by this instance.
        /// </summary>
        async Task<List<WorkerPool>> GetAllWorkerPools(CancellationToken cancellationToken)
        {
            await EnsureLeasersPrepared(cancellationToken);
            return leasers.Values.Select((IWorkerLeaser v) => v.Pool).ToList();
        }

        /// <summary>
        /// With the toggle on, the key is the pool id plus each package as id-version, sorted by id
        /// and comma-joined. For example, pool Pools-1 with B 2.0 and A 1.0 gives
        /// Pools-1,A-1.0,B-2.0, and no packages give Pools-1. With the toggle off, only the first
        /// package id is appended with no separator: Pools-1 and A give Pools-1A, and an empty list
        /// throws.
        /// </summary>
        async Task<LeaseKey> BuildLeaseKey(WorkerPoolId? workerPoolId, List<PackageIdentity> packagesIdsToConsiderForAcquisition, ExecutionsDeploymentTarget target,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(packagesIdsToConsiderForAcquisition);

            // A null resolved pool id becomes an empty string, so with the toggle on the key
            // starts with a comma, as in ,A-1.0.
            var poolId = (await MaybeTargetToPoolId(workerPoolId, target, cancellationToken))?.Value ?? string.Empty;

            if (multiPackageStaticWorkerPoolLeaseKeyFeatureToggle.IsEnabled)
            {
                var orderedIds = packagesIdsToConsiderForAcquisition.OrderBy(p => p.Id);
                var ids = string.Join(",", orderedIds.Select(p => $"{p.Id}-{p.Version}"));
                return new LeaseKey(poolId + (string.IsNullOrEmpty(ids) ? "" : ("," + ids)));
            }

            var packageId = packagesIdsToConsiderForAcquisition.FirstOrDefault()?.Id;
            if (packageId == null) throw new ArgumentNullException(nameof(packageId));
            return new LeaseKey(poolId + packageId);
        }

        /// <summary>
        /// Double-checked locking: the flag is read again after the lock is taken, so a caller that
        /// waited does not load a second time. If loading throws, the flag stays false and the next
        /// call retries. Any leasers added before the failure stay in the map.
        /// </summary>
        async Task EnsureLeasersPrepared(CancellationToken cancellationToken)
        {
            if (leasersInitialized)
            {
                return;
            }

            // Cancellation while waiting throws before the try block, so a lock that was never
            // taken is not released.
            await initializationLock.WaitAsync(cancellationToken);
            try
            {
                if (leasersInitialized)
                {
                    return;
                }

                await PrepareAllLeasers(cancellationToken);
                leasersInitialized = true;
            }
            finally
            {
                initializationLock.Release();
            }
        }
    }
}
