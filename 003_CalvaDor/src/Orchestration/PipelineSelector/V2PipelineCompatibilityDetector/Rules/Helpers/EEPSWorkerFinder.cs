using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers
{
    public class EEPSWorkerFinder
    {
        public enum EnumWorkerPoolsInUse
        {
            AreKnown,
            CouldBeAnyWorkerPool
            
        }
        
        /// <summary>
        /// Workers is a snapshot of enabled workers at query time; it may be empty when the pools
        /// in use hold none.
        /// </summary>
        public record WorkerPoolInfo(
            WorkerPool DefaultWorkerPool,
            bool MayResolveBuiltInWorker,
            bool MayUseDefaultWorkerPool,
            IReadOnlyList<Worker> Workers)
        {
            public bool MayUseBuiltInWorker => MayResolveBuiltInWorker && MayUseDefaultWorkerPool;
        }
        
        // -- Notes on `actionTypesThatMayHaveUnusedWorkerConfiguration` --
        // 
        // A Lot of the steps that can have worker pool information among their properties will use it regardless of how the
        // step is configured to run - They always look at the workerPool information to determine which workers to use
        // for their operation (e.g. `Octopus.Script` step). This is even true of steps that run on the Server, for example
        // the Approval step (`Octopus.Manual`) uses it - even when `runOnServer=True`!). However some steps will only use 
        // the worker pool information when `runOnServer=False` and/or when there is no `targetRoles` configured.
        //
        // This means, it is somewhat context dependent whether the worker pool configuration is actually going to be used.
        // Usually being used means that it will be evaluated during the stage of the deployment to determine which pool(s)
        // and then which (SSH) worker(s) the deployment should rely upon.
        //
        // When a step configures a pool, but it doesn't use that config during a deployment, we can ignore that otherwise "in use"
        // configuration value.
        //
        // When we encounter a `WorkerPool` configured but NOT used in a process, we may reject that process in EEPS when
        // otherwise it is quite usable.
        //
        // Thus we maintain a list of ActionTypes which may not even use the worker pool information at all, in some case.
        // This is always conditional on configuration of the step:
        //
        //    e.g. `runOnServer=False` or `targetRoles-is-empty` is true
        
        private readonly HashSet<string> actionTypesThatMayHaveUnusedWorkerConfiguration = new HashSet<string>()
        {
            "Octopus.JiraIntegration.ServiceDeskAction", // When `Octopus.Action.Jira.RunOnServer=True` the workerPool will be ignored
        };
        
        private EEPSTargetsForTaskFinder eepsTargetsForTaskFinder;
        private IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        private IReadOnlyDocumentStore<Worker, string> workersDocumentStore;
        public EEPSWorkerFinder
        (
            EEPSTargetsForTaskFinder eepsTargetsForTaskFinder,
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<Worker, string> workersDocumentStore)
        {
            this.eepsTargetsForTaskFinder = eepsTargetsForTaskFinder;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.workersDocumentStore = workersDocumentStore;
        }

        /// <summary>
        /// Resolves the default worker pool and all of the workers that could be used for a given process.
        /// </summary>
        public async Task<WorkerPoolInfo?> GetDefaultPoolAndWorkersForProcess(IProcess process, VariableSet manifest, DeploymentEnvironmentBase environment, CancellationToken cancellationToken)
        {
            // With no default pool nothing can be resolved, and the caller gets null rather than
            // an empty worker list.
            var defaultWorkerPool = await workerPoolDocumentStore.Query().Where(pool => pool.IsDefault).FirstOrDefaultAsync(cancellationToken);
            if (defaultWorkerPool == null)
            {
                return null;
            }

            // The Built In Worker can only be resolved when the default worker pool is a static pool without any enabled workers
            var defaultWorkerPoolMayResolveBuiltInWorker = defaultWorkerPool is StaticWorkerPool && await DoesWorkerPoolContainNoEnabledWorkers(defaultWorkerPool.Id.ToWorkerPoolId(), cancellationToken);

            (var workerPoolProcessWideUsage, ISet<WorkerPoolIdOrName>? workerPoolIdsOrNamesInUse) = WorkerPoolsReferencedByActions(process, defaultWorkerPool.Id.ToWorkerPoolId());
            
            // Early exit: If worker pool in use is a processWide or Step level variable - we just have to assume that it could be any
            // worker pool in the space.
            if (workerPoolProcessWideUsage == EnumWorkerPoolsInUse.CouldBeAnyWorkerPool)
            {
                var earlyReturnWorkers = await GetAllWorkersInSpace(cancellationToken);
                return new WorkerPoolInfo(DefaultWorkerPool: defaultWorkerPool, MayResolveBuiltInWorker: defaultWorkerPoolMayResolveBuiltInWorker, MayUseDefaultWorkerPool: true, Workers: earlyReturnWorkers);
            }

            // Targets are only read when every step's pool is known, because the variable case
            // above already returns all workers.
            var workerPoolsUsedByTargets = await WorkerPoolsReferencedByTargetsInTheProcess(process, manifest, environment, defaultWorkerPool.Id.ToWorkerPoolId(), cancellationToken);
            // Step and target references may name the same pool twice, by id and by name; Distinct
            // only drops exact repeats, and the id lookup below is where duplicates collapse.
            var allWorkerPoolNamesOrIdsInUse = workerPoolIdsOrNamesInUse.Concat(workerPoolsUsedByTargets).Distinct();
            var workerPoolIdsInUse = await WorkerPoolIdOrNamesToWorkerPoolIds(cancellationToken, allWorkerPoolNamesOrIdsInUse);

            // A worker counts if it is enabled and belongs to at least one pool in use; a worker
            // in several pools appears once.
            var workers = await workersDocumentStore.WithFullTableCache("FTC used for speed", worker => worker.WorkerPoolIds.Overlaps(workerPoolIdsInUse) && !worker.IsDisabled).Query().ToListAsync(cancellationToken);
            
            // MayUseDefaultWorkerPool is true only when some step or target resolved to the
            // default pool, so MayUseBuiltInWorker needs both that and an empty static default
            // pool.
            return new WorkerPoolInfo(DefaultWorkerPool: defaultWorkerPool, MayResolveBuiltInWorker: defaultWorkerPoolMayResolveBuiltInWorker, MayUseDefaultWorkerPool: workerPoolIdsInUse.Contains(defaultWorkerPool.Id.ToWorkerPoolId()), Workers: workers);
        }

        private async Task<List<Worker>> GetAllWorkersInSpace(CancellationToken cancellationToken)
        {
            return await workersDocumentStore.WithFullTableCache("FTC used for speed", worker => !worker.IsDisabled).Query().ToListAsync(cancellationToken);
        }

        private async Task<bool> DoesWorkerPoolContainNoEnabledWorkers(WorkerPoolId workerPoolId, CancellationToken cancellationToken)
        {
            // Disabled workers are ignored, so a static pool holding only disabled workers still
            // counts as empty.
            return !await workersDocumentStore.WithFullTableCache("FTC used for speed", worker => (worker.WorkerPoolIds.Contains(workerPoolId)) && !worker.IsDisabled).Query().AnyAsync(cancellationToken);
        }

        private async Task<List<WorkerPoolId>> WorkerPoolIdOrNamesToWorkerPoolIds(CancellationToken cancellationToken, IEnumerable<WorkerPoolIdOrName> allWorkerPoolsInUse)
        {
            var workerPoolIdsInUse = new ReferenceCollection<WorkerPoolId>();
            // The pool table is loaded at most once, shared between name lookup and the fallback
            // that returns every pool.
            AsyncLazy<IReadOnlyList<WorkerPool>> allWorkerPools =
                new(async ct => await workerPoolDocumentStore.WithFullTableCache().Query().ToListAsync(ct));
            var workerPoolProvider = new StaticWorkerPoolProvider(allWorkerPools);

            foreach (var workerPool in allWorkerPoolsInUse)
            {
                var workerPoolId = await workerPoolProvider.GetWorkerPoolIdFromNameOrId(workerPool, cancellationToken);

                // Will return null if Worker Pool named does not exist
                if (workerPoolId is null)
                {
                    // When there is any reference to any non-existing/missing worker pool name, we switch to acting as though any WP could be used by returning ALL.
                    return (await allWorkerPools.Value(cancellationToken)).Select(pool => pool.Id.ToWorkerPoolId()).ToList();
                }

                workerPoolIdsInUse.Add(workerPoolId);
            }

            return workerPoolIdsInUse.ToList();
        }
        /// <summary>
        /// Returns CouldBeAnyWorkerPool with a null set, or AreKnown with a set that may be empty
        /// when no step names a pool.
        /// </summary>
        private (EnumWorkerPoolsInUse needed, ISet<WorkerPoolIdOrName>? workerPoolNamesOrIds) WorkerPoolsReferencedByActions(IProcess process, WorkerPoolId defaultWorkerPoolId)
        {
            var workerPoolIdsOrNamesInUse = new HashSet<WorkerPoolIdOrName>();
            foreach (var action in process.GetAllResolvedActions())
            {
                // Skipped steps add no pool at all, so a Jira step running on a worker adds
                // nothing here; that is the trade-off for not rejecting processes over pool
                // settings they ignore.
                if (actionTypesThatMayHaveUnusedWorkerConfiguration.Contains(action.ActionType))
                {
                    continue;
                }

                // A pool chosen through a variable cannot be known until deployment, so one such
                // step makes the whole process resolve to every enabled worker; steps after it are
                // not examined.
                if (!action.WorkerPoolVariable.IsNullOrEmpty())
                {
                    return (EnumWorkerPoolsInUse.CouldBeAnyWorkerPool, null!);
                }

                if (action.WorkerPoolIdOrName != null)
                {
                    workerPoolIdsOrNamesInUse.Add(action.WorkerPoolIdOrName);
                }
                else if (action.Properties.TryGetValue(SpecialVariables.Action.RunOnServer, out var runOnServerValue) && runOnServerValue.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    // Worker pool defaults to DefaultWorkerPoolId if step is configured to run on server
                    workerPoolIdsOrNamesInUse.Add(defaultWorkerPoolId.Value.ToWorkerPoolIdOrName());
                }
            }

            return (EnumWorkerPoolsInUse.AreKnown, workerPoolIdsOrNamesInUse);
        }

        private async Task<IEnumerable<WorkerPoolIdOrName>> WorkerPoolsReferencedByTargetsInTheProcess
        (
            IProcess process, 
            VariableSet manifest, 
            DeploymentEnvironmentBase environment, 
            WorkerPoolId defaultWorkerPoolId, 
            CancellationToken cancellationToken)
        {
            // Only endpoints that run on a worker contribute a pool; an endpoint with no pool of
            // its own falls back to the space default, so a fresh default id is added for each
            // such target before Distinct.
            return (await eepsTargetsForTaskFinder.TargetsInvolvedInTheDeployment(environment, process, manifest, cancellationToken))
                .Where(target => target.Endpoint is IRunsOnAWorker)
                .Select(t => (IRunsOnAWorker)t.Endpoint)
                .Select(endpoint => !endpoint.DefaultWorkerPoolId.IsNullOrEmpty()
                    ? endpoint.DefaultWorkerPoolId.ToWorkerPoolIdOrName()
                    // Fallback to the default worker pool
                    : defaultWorkerPoolId.Value.ToWorkerPoolIdOrName()).Distinct();
        }
    }
}
