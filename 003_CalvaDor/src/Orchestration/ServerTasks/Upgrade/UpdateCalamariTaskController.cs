/*
 * Implements the "UpdateCalamari" server task as a MachineTaskController. It picks deployment
 * targets and workers that are enabled and lack the latest Calamari, optionally narrowed to the
 * ids in the task arguments. It creates one planned log block per machine and, for each machine,
 * asks that machine's health provider to update Calamari when the provider supports it. Message
 * templates and cleanup of earlier "UpdateCalamari" tasks are supplied to the base class through
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

namespace CalvaDor.Orchestration.ServerTasks.Upgrade
{
    [TaskController("UpdateCalamari", typeof(UpdateCalamariTaskArguments))]
    public class UpdateCalamariTaskController : MachineTaskController
    {
        private readonly UpdateCalamariTaskArguments arguments;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly ITaskLogStack taskLogStack;
        private readonly IMachineHealthProviderFactory healthProviderFactory;

        public UpdateCalamariTaskController(
            UpdateCalamariTaskArguments arguments,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLogStack taskLogStack,
            IMachineHealthProviderFactory healthProviderFactory,
            IHealthCheckCleanUnavailableMachines cleanUnavailableMachines,
            IHealthResultSummaryLogger healthResultSummaryLogger)
            : base(taskLogFactory, healthProviderFactory, unitOfWorkExecutor, taskLogStack, cleanUnavailableMachines, healthResultSummaryLogger)
        {
            this.arguments = arguments;
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
            this.healthProviderFactory = healthProviderFactory;
        }

        protected override string FatalSummaryMessage
            => "One or more machines could not have Calamari updated. Please see the output Log for details.";

        protected override string ExceptionMessage => "At least one machines was not successfully updated with the latest version of Calamari.";
        protected override string NoMachinesMessage => "No machines need Calamari upgraded";
        protected override string ProgressMessage => "{0:n0} of {1:n0} machines updated with latest version of Calamari";
        /// <summary>
        /// {0:n0} formats the machine count with group separators and no decimals, for example 1234
        /// becomes "1,234" in an English culture.
        /// </summary>
        protected override string AffectedMachineCountMessage => "{0:n0} {0:p:machine} will have Calamari updated to the latest version.";

        /// <summary>
        /// Runs the task-cleaner for the "UpdateCalamari" task name inside its own unit of work.
        /// The method name is passed as the unit-of-work label.
        /// </summary>
        protected override async Task Cleanup(CancellationToken cancellationToken)
        {
            await UnitOfWorkExecutor.Execute(
                async (IServerTaskCleaner serverTaskCleaner, CancellationToken ct) =>
                {
                    await serverTaskCleaner.PerformCleanup("UpdateCalamari", ct);
                },
                cancellationToken,
                $"{nameof(UpdateCalamariTaskController)}.{nameof(UpdateCalamariTaskController.Cleanup)}");
        }

        protected override async Task<List<Core.Model.Machines.Machine>> GetApplicableMachines(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // An empty id list means "no machines" and returns before any store is queried. A null
            // list instead means every machine, as handled in IsWorkingSet.
            if (arguments.MachineIds != null && !arguments.MachineIds.Any())
                return new List<Core.Model.Machines.Machine>();

            return await UnitOfWorkExecutor.Execute(
                async (IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
                    IReadOnlyDocumentStore<Worker, string> workerDocumentStore, CancellationToken ct) =>
                {
                    // Both stores are read in full through the full-table cache, and filtering
                    // happens in memory rather than in the query.
                    var allDeploymentTargets = await deploymentTargetDocumentStore
                        .WithFullTableCache()
                        .Query()
                        .ToListAsync(ct);
                    var targets = allDeploymentTargets.Where(IsWorkingSet);

                    var workers = (await workerDocumentStore
                        .WithFullTableCache()
                        .Query()
                        .ToListAsync(ct))
                        .Where(IsWorkingSet);

                    // Targets are listed before workers, and both are typed as Machine so one list
                    // can be returned.
                    return targets.Concat<Core.Model.Machines.Machine>(workers).ToList();
                },
                cancellationToken,
                nameof(UpdateCalamariTaskController.GetApplicableMachines));
        }

        /// <summary>
        /// Disabled machines and machines already on the latest Calamari are always excluded. For
        /// example, with MachineIds holding one id, only that machine is kept, and only if it is
        /// enabled and out of date.
        /// </summary>
        private bool IsWorkingSet(Core.Model.Machines.Machine machine)
        {
            if (machine.IsDisabled || machine.HasLatestCalamari)
                return false;

            //if this field is null, then assume *all* machines should be included
            return arguments.MachineIds == null || arguments.MachineIds.Contains(machine.Id);
        }

        /// <summary>
        /// Each machine gets a future log block named after the machine, created from the task log
        /// given here.
        /// </summary>
        protected override IEnumerable<Planned<Core.Model.Machines.Machine>> GetMachinePlans(List<Core.Model.Machines.Machine> applicableMachines, ITaskLog taskLog)
        {
            return applicableMachines.Select(machine =>
                Planned.CreateFutureBlock(machine, machine.Name, taskLog, taskLogFactory));
        }

        protected override async Task CustomMachineAction(Core.Model.Machines.Machine machine, CancellationToken cancellationToken)
        {
            // Writes to a log for the correlation id currently on top of the log stack, so the
            // stack must not be empty when this runs.
            taskLogFactory.Create(taskLogStack.Peek().CorrelationId).Verbose($"Updating Calamari");
            // When the machine's health provider cannot update Calamari, the machine is skipped
            // without any error or extra log entry.
            if (healthProviderFactory.Get(machine) is ICanUpdateCalamari canUpdateCalamari)
            {
                await canUpdateCalamari.EnsureCalamariIsUpdated(machine, cancellationToken);
            }
        }
    }
}
