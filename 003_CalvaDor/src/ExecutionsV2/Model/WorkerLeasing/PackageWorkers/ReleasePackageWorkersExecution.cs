/*
 * Releases the workers leased for package acquisition in two phases. First it runs one
 * lock-release execution per distinct leased package worker through an ExecutionsOctoParallel.
 * When that run completes, it runs one discharge execution per lease through a second parallel
 * run. Start begins the first phase, and Handle routes each later message to whichever run is
 * still incomplete, checking the lock phase first. Each outcome passes through a HandleOutcome
 * method that advances only on completion, and the last step prunes the acquired-artifact maps and
 * clears the leases.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NServiceBus;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.MessageContracts.Diagnostics;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using Octopus.Shared.Util;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers
{
    public class ReleasePackageWorkersExecution
    {
        /// <summary>
        /// Backing fields for the lazily loaded child lists; the property getters replace a null
        /// value with an empty list.
        /// </summary>
        private List<ReleasePackageLocksOnPackageWorkerExecution>? releasePackageLocksOnPackageWorkersExecutions;
        private List<DischargePackageWorkerExecution>? dischargePackageWorkerExecutions;

        /// <summary>
        /// Used only by Create: generates a new id and starts with empty child lists, leaving
        /// LazyLoader null.
        /// </summary>
        ReleasePackageWorkersExecution(CorrelationId taskLogCorrelationId)
        {
            TaskLogCorrelationId = taskLogCorrelationId;
            Id = new ReleasePackageWorkersExecutionId();

            ReleasePackageLocksOnPackageWorkersExecutions = new List<ReleasePackageLocksOnPackageWorkerExecution>();
            DischargePackageWorkerExecutions = new List<DischargePackageWorkerExecution>();
        }

        /// <summary>
        /// Lets the caller supply an existing id and an optional ILazyLoader, which the list
        /// getters consult before returning their backing fields.
        /// </summary>
        public ReleasePackageWorkersExecution(ReleasePackageWorkersExecutionId id,
            CorrelationId taskLogCorrelationId,
            ILazyLoader? lazyLoader = null)
        {
            Id = id;
            TaskLogCorrelationId = taskLogCorrelationId;
            LazyLoader = lazyLoader;

            ReleasePackageLocksOnPackageWorkersExecutions = new List<ReleasePackageLocksOnPackageWorkerExecution>();
            DischargePackageWorkerExecutions = new List<DischargePackageWorkerExecution>();
        }

        private ILazyLoader? LazyLoader { get; set; }

        public ReleasePackageWorkersExecutionId Id { get; private set; }

        public byte[]? DataVersion { get; private set; }

        public CorrelationId TaskLogCorrelationId { get; set; }

        public List<ReleasePackageLocksOnPackageWorkerExecution> ReleasePackageLocksOnPackageWorkersExecutions
        {
            get
            {
                // Asks the lazy loader to populate the field before it is read; the ??= then
                // guarantees a non-null list, storing an empty one if nothing was loaded.
                LazyLoader.Load(this, ref releasePackageLocksOnPackageWorkersExecutions);
                return releasePackageLocksOnPackageWorkersExecutions ??= new List<ReleasePackageLocksOnPackageWorkerExecution>();
            }
            private set => releasePackageLocksOnPackageWorkersExecutions = value;
        }

        /// <summary>
        /// Stays null until Start runs, which Handle relies on when it pattern-matches for an
        /// incomplete run.
        /// </summary>
        public ExecutionsOctoParallel ReleasePackageLocksOnWorkersOctoParallel { get; private set; }

        public List<DischargePackageWorkerExecution> DischargePackageWorkerExecutions
        {
            get
            {
                LazyLoader.Load(this, ref dischargePackageWorkerExecutions);
                return dischargePackageWorkerExecutions ??= new List<DischargePackageWorkerExecution>();
            }
            private set => dischargePackageWorkerExecutions = value;
        }

        public ExecutionsOctoParallel DischargePackageWorkersOctoParallel { get; private set; }

        /// <summary>
        /// Used for a brand-new execution whose log entries are correlated with the parent's task
        /// log.
        /// </summary>
        public static ReleasePackageWorkersExecution Create(CorrelationId parentTaskLogCorrelationId) =>
            new(parentTaskLogCorrelationId);

        public async Task<ExecutionOutcome> Start(ReleasePackageWorkersProps props,
            IExecutionCancellation executionCancellation)
        {
            // ToHashSet drops duplicate worker entries, so a worker appearing more than once in
            // the leases gets a single lock-release execution.
            var packageActionWorkers = props.PackageWorkerLeases.GetAllLeasedPackageWorkers().ToHashSet();

            ReleasePackageLocksOnPackageWorkersExecutions = packageActionWorkers
                .Select(w => new ReleasePackageLocksOnPackageWorkerExecution(
                    new ReleasePackageLocksOnPackageWorkerExecutionId(),
                    TaskLogCorrelationId,
                    w.Id))
                .ToList();

            // A new parallel run is created on each Start, and ContinueStartingNewTasks means one
            // worker's failed lock release does not stop the releases for the remaining workers.
            ReleasePackageLocksOnWorkersOctoParallel = new ExecutionsOctoParallel();
            var outcome = await ReleasePackageLocksOnWorkersOctoParallel
                .Start<ReleasePackageLocksOnPackageWorkerExecutionProps, ReleasePackageLocksOnPackageWorkerExecution>(
                    CreateOctoParallelProps(props),
                    1,
                    OnTaskFailure.ContinueStartingNewTasks,
                    executionCancellation,
                    true);

            // If the parallel run reports completion straight away, execution moves on to
            // discharge without waiting for a message.
            return await HandleOutcomeOfReleasePackageLocksOnWorkersOctoParallel(props, executionCancellation, outcome);
        }

        public async Task<ExecutionOutcome> Handle(ReleasePackageWorkersProps props, IMessage message,
            IExecutionCancellation executionCancellation)
        {
            // The property pattern is false when the run is null or already complete, so messages
            // reach the discharge phase only after lock release has finished.
            if (ReleasePackageLocksOnWorkersOctoParallel is { IsCompleted: false })
            {
                var outcome = await ReleasePackageLocksOnWorkersOctoParallel
                    .Handle<ReleasePackageLocksOnPackageWorkerExecutionProps,
                        ReleasePackageLocksOnPackageWorkerExecution>(
                        CreateOctoParallelProps(props),
                        message,
                        executionCancellation);
                return await HandleOutcomeOfReleasePackageLocksOnWorkersOctoParallel(props, executionCancellation,
                    outcome);
            }

            // Reached only once lock release is done; a null discharge run means that phase never
            // started.
            if (DischargePackageWorkersOctoParallel is { IsCompleted: false })
            {
                var outcome = await DischargePackageWorkersOctoParallel
                    .Handle<DischargePackageWorkerExecutionProps, DischargePackageWorkerExecution>(
                        CreateDischargePackageWorkerOctoParallelProps(props),
                        message,
                        executionCancellation);

                return HandleOutcomeOfDischargePackageWorkersOctoParallel(outcome, props);
            }

            // When neither run is in progress, the message is not consumed and the execution
            // reports that it is still executing.
            return ExecutionOutcome.Executing();
        }

        async Task<ExecutionOutcome> HandleOutcomeOfReleasePackageLocksOnWorkersOctoParallel(
            ReleasePackageWorkersProps props,
            IExecutionCancellation executionCancellation, ExecutionOutcome outcome)
        {
            // Incomplete outcomes, such as still executing, are passed back unchanged, so the
            // caller keeps sending messages to Handle.
            if (!outcome.IsComplete)
                return outcome;

            return await ProgressToPostReleasePackageLocks(props, executionCancellation);
        }

        async Task<ExecutionOutcome> ProgressToPostReleasePackageLocks(ReleasePackageWorkersProps props,
            IExecutionCancellation executionCancellation)
        {
            // Failed lock releases only produce a warning; for example, three executions with
            // Succeeded false log one warning giving the count 3, with the noun pluralised by
            // count, and discharge still proceeds.
            var failedToReleasePackageLockCount = ReleasePackageLocksOnPackageWorkersExecutions
                .Count(e => e.Succeeded == false);

            if (failedToReleasePackageLockCount > 0)
            {
                var taskLog = props.TaskLogFactory.Create(TaskLogCorrelationId);
                taskLog.Warn($"Failed to release package lock for {failedToReleasePackageLockCount} {"worker".Plural(failedToReleasePackageLockCount)}");
            }

            return await ProgressToDischargePackageWorkers(props, executionCancellation);
        }

        async Task<ExecutionOutcome> ProgressToDischargePackageWorkers(ReleasePackageWorkersProps props,
            IExecutionCancellation executionCancellation)
        {
            // With no package workers there is nothing to discharge, so this returns Complete at
            // once and skips both the discharge run and the pruning and clearing of leases.
            if (!props.PackageWorkerLeases.HasPackageWorkers())
            {
                return ExecutionOutcome.Complete();
            }

            var taskLog = props.TaskLogFactory.Create(TaskLogCorrelationId);
            taskLog.Verbose("Releasing workers that required packages.");

            // Unlike the lock phase, this builds one execution per lease rather than per distinct
            // worker, each carrying the pool, lease and worker ids needed to hand that lease back.
            DischargePackageWorkerExecutions = props.PackageWorkerLeases.GetAllPackageWorkerLeases()
                .Select(lease => new DischargePackageWorkerExecution(
                    new DischargePackageWorkerExecutionId(),
                    TaskLogCorrelationId,
                    lease.PoolId,
                    lease.Id,
                    lease.WorkerId))
                .ToList();

            DischargePackageWorkersOctoParallel = new ExecutionsOctoParallel();
            var outcome = await DischargePackageWorkersOctoParallel
                .Start<DischargePackageWorkerExecutionProps, DischargePackageWorkerExecution>(
                    CreateDischargePackageWorkerOctoParallelProps(props),
                    1,
                    OnTaskFailure.ContinueStartingNewTasks,
                    executionCancellation,
                    true);

            // Applies the same completion check that Handle uses for later discharge messages.
            return HandleOutcomeOfDischargePackageWorkersOctoParallel(outcome, props);
        }

        ExecutionOutcome HandleOutcomeOfDischargePackageWorkersOctoParallel(ExecutionOutcome outcome,
            ReleasePackageWorkersProps props)
        {
            if (!outcome.IsComplete)
                return outcome;

            return ProgressToForgetPackageWorkers(props);
        }

        ExecutionOutcome ProgressToForgetPackageWorkers(ReleasePackageWorkersProps props)
        {
            // These calls must run before the leases are cleared, because the pruning reads the
            // action-to-worker mapping from the leases; clearing first would leave stale entries
            // in both maps.
            RemovePackageWorkersFromAcquiredArtifactMap(props.State.AcquiredPackages, props.PackageWorkerLeases);
            RemovePackageWorkersFromAcquiredArtifactMap(props.State.AcquiredGitResources, props.PackageWorkerLeases);

            // - Once a package worker has been released then we need to forget about it.
            props.PackageWorkerLeases.Clear();

            return ExecutionOutcome.Complete();
        }

        /// <summary>
        /// For each action and each worker leased to it for packages, removes that machine's
        /// entries for the action from the given artifact map.
        /// </summary>
        void RemovePackageWorkersFromAcquiredArtifactMap(AcquiredArtifactMap artifactMap,
            IWorkerLeases workerLeases)
        {
            var actionToPackageWorkers = workerLeases.ActionToPackageWorkers();
            foreach (var (actionName, packageLeasedWorkersForAction) in actionToPackageWorkers)
            {
                foreach (var worker in packageLeasedWorkersForAction.Values)
                {
                    artifactMap.ForgetPackagesForMachine(actionName, worker.Id);
                }
            }
        }

        /// <summary>
        /// Rebuilt on every Start and Handle call, pairing per-worker props with the current
        /// execution list read through the lazy-loading property.
        /// </summary>
        OctoParallelProps<ReleasePackageLocksOnPackageWorkerExecutionProps, ReleasePackageLocksOnPackageWorkerExecution> CreateOctoParallelProps(ReleasePackageWorkersProps props)
            => new(
                CreateReleasePackageLocksOnPackageWorkerExecutionProps(props),
                ReleasePackageLocksOnPackageWorkersExecutions,
                props.TaskLogFactory,
                props.SlotProcessor);

        /// <summary>
        /// Gives each lock-release execution the leases and the strategy that performs the release,
        /// together with the process and server task ids and the log factory.
        /// </summary>
        ReleasePackageLocksOnPackageWorkerExecutionProps CreateReleasePackageLocksOnPackageWorkerExecutionProps(
            ReleasePackageWorkersProps props)
            => new(
                props.ProcessExecutionId,
                props.ServerTaskId,
                props.TaskLogFactory,
                props.PackageWorkerLeases,
                props.ReleasePackageLocksOnPackageWorkerStrategy);

        /// <summary>
        /// Mirrors the lock-release props, using the discharge execution list instead.
        /// </summary>
        OctoParallelProps<DischargePackageWorkerExecutionProps, DischargePackageWorkerExecution> CreateDischargePackageWorkerOctoParallelProps(ReleasePackageWorkersProps props)
            => new(
                CreateDischargePackageWorkerExecutionProps(props),
                DischargePackageWorkerExecutions,
                props.TaskLogFactory,
                props.SlotProcessor);

        /// <summary>
        /// Discharge executions get only the process id, log factory and strategy; the lease
        /// details they need travel in each execution itself.
        /// </summary>
        DischargePackageWorkerExecutionProps CreateDischargePackageWorkerExecutionProps(
            ReleasePackageWorkersProps props)
            => new(
                props.ProcessExecutionId,
                props.TaskLogFactory,
                props.DischargePackageWorkerStrategy);
    }
}
