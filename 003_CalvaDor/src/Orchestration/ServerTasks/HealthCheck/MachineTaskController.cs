/*
 * Abstract driver for tasks that run a check against each machine. Execute opens a task log, runs
 * Cleanup and gets the applicable machines, stopping with a message when there are none. It then
 * runs PerformTask for every planned machine in parallel, up to MaxParallelism. All checks write
 * into one shared HealthResultCollator and one progress tracker. Afterwards it logs the summary,
 * runs the tentacle update in a unit of work and finally throws if any result failed. Subclasses
 * supply machine selection, planning, messages and optional hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using CalvaDor.Extensibility.HostServices.Model.Environments;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public abstract class MachineTaskController : ITaskController
    {
        readonly IMachineHealthProviderFactory healthProviderFactory;
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLogStack taskLogStack;
        readonly IHealthCheckCleanUnavailableMachines cleanUnavailableMachines;
        readonly IHealthResultSummaryLogger healthResultSummaryLogger;

        protected MachineTaskController(
            ITaskLogFactory taskLogFactory,
            IMachineHealthProviderFactory healthProviderFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLogStack taskLogStack,
            IHealthCheckCleanUnavailableMachines cleanUnavailableMachines,
            IHealthResultSummaryLogger healthResultSummaryLogger)
        {
            this.healthProviderFactory = healthProviderFactory;
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
            this.cleanUnavailableMachines = cleanUnavailableMachines;
            this.healthResultSummaryLogger = healthResultSummaryLogger;
            UnitOfWorkExecutor = unitOfWorkExecutor;
        }

        protected IUnitOfWorkExecutor UnitOfWorkExecutor { get; }

        protected abstract string FatalSummaryMessage { get; }
        protected abstract string ExceptionMessage { get; }
        protected abstract string NoMachinesMessage { get; }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // This log is bound to the correlation id on top of the stack when the task starts,
            // and task-wide messages go to it.
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

            await Cleanup(cancellationToken);

            var applicableMachines = await GetApplicableMachines(taskLog, cancellationToken);

            // With no machines the method returns before a collator exists, so no summary is
            // logged, no update runs and nothing is thrown.
            if (!applicableMachines.Any())
            {
                taskLog.Info(NoMachinesMessage);
                return;
            }

            // One collator is shared by every parallel PerformTask call and relies on its own
            // lock.
            var collator = new HealthResultCollator();

            var progress = new ProgressTracker(taskLog);

            taskLog.InfoFormat(AffectedMachineCountMessage, applicableMachines.Count);
            progress.Begin(ProgressMessage, applicableMachines.Count);

            // ContinueStartingNewTasks lets the remaining machines start even when one machine's
            // task fails. Each plan's CorrelationId becomes that machine's log scope.
            await OctoParallel.ForEach(
                GetMachinePlans(applicableMachines, taskLog),
                MaxParallelism(),
                async (m, ct) => await PerformTask(m.WorkItem, m.CorrelationId, progress, collator, ct),
                taskLogFactory,
                cancellationToken,
                OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
                true
            );

            progress.Complete();

            // The summary runs only after the parallel loop has finished, so the collator holds
            // every result that was added.
            await LogSummary(applicableMachines, collator, cancellationToken);

            // The tentacle update runs in its own unit of work, and it runs before the failure
            // check, so it happens even when some machines failed.
            await UnitOfWorkExecutor.Execute<TentacleUpdater>(
                    async (tentacleUpdater, ct) => await tentacleUpdater.EnsureTentacleIsUpdated(taskLog, collator, ct),
                    cancellationToken,
                    nameof(MachineTaskController) + "." + nameof(Execute)
                );

            // Throwing comes last, so the summary and updates are done before the task is marked
            // failed.
            ThrowIfAnyMachineFailed(collator);
        }

        protected abstract Task Cleanup(CancellationToken cancellationToken);

        protected abstract Task<List<Machine>> GetApplicableMachines(ITaskLog taskLog, CancellationToken cancellationToken);

        protected abstract IEnumerable<Planned<Machine>> GetMachinePlans(List<Machine> applicableMachines, ITaskLog taskLog);

        protected virtual int MaxParallelism()
        {
            return Octopus.Core.Tasks.MaxParallelism.DefaultForMixedTasks;
        }

        protected virtual async Task LogSummary(IReadOnlyCollection<Machine> machines, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            healthResultSummaryLogger.LogSummary(machines, healthResultCollator, FatalSummaryMessage);
        }

        /// <summary>
        /// Throws ActivityFailedException with the shared HealthCheckMessages text when any
        /// collated result causes the check to fail. Because the method is public and static, other
        /// callers can apply the same rule.
        /// </summary>
        public static void ThrowIfAnyMachineFailed(IHealthResultCollator healthResultCollator)
        {
            if (!healthResultCollator.WasSuccessful())
            {
                throw new ActivityFailedException(HealthCheckMessages.ExceptionMessage);
            }
        }

        protected virtual async Task PerformTask(Machine machine, CorrelationId correlationId, ProgressTracker progress, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            // The scope pushes the plan's correlation id, so the Peek below returns it and this
            // machine's messages go to its own log until the scope is disposed.
            using (taskLogStack.BeginScope(correlationId))
            {
                var messageHandler = healthProviderFactory.Get(machine);

                var goLogger = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

                // This subclass hook runs before the health check; the default does nothing.
                await CustomMachineAction(machine, cancellationToken);

                var healthCheckResult = await messageHandler.PerformHealthCheckWithMachinePolicyAndSaveResult(
                    machine,
                    cancellationToken,
                    ExceptionHandling.TreatExceptionsAsErrors
                );

                goLogger.Verbose("Recording health check results");
                healthResultCollator.Add(healthCheckResult);
                // Policy removal runs after the result is recorded. If removal throws, the result
                // stays collated, but the progress count does not advance.
                await cleanUnavailableMachines.ApplyMachinePolicyForRemoval(machine.Id, goLogger, cancellationToken);

                // Progress advances only after every earlier step for this machine has completed.
                progress.Increment();
            }
        }

        protected abstract string ProgressMessage { get; }

        protected abstract string AffectedMachineCountMessage { get; }

        protected virtual async Task CustomMachineAction(Machine machine, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
