/*
 * Drives a task that runs one action per machine and then reports on the whole run. Execute asks
 * the subclass for machines and stops with a message if there are none. Otherwise it starts
 * progress and runs PerformTask for each planned machine in parallel. Afterwards it logs the
 * summary, queues a Tentacle upgrade task for upgradeable machines, and finally throws if any
 * result failed. The health check service's result recorder is the shared state: every parallel
 * check records into it, and the summary, upgrade and failure steps read it in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Deploy;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Upgrade;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker;
using Octopus.Worker.Scripting;
using Nevermore;
using Octopus.Shared;

namespace CalvaDor.Orchestration.Health
{
    public abstract class MachineTaskController : ITaskController
    {
        protected readonly IRelationalStore Store;
        protected readonly IWorkerFactory WorkerFactory;
        protected readonly IMachineFinder MachineFinder;
        protected readonly ITaskContext TaskContext;
        private readonly IHealthCheckService healthCheckService;
        protected readonly IMachineService MachineService;

        /// <summary>
        /// Qualified with the namespace because the field itself is named Log.
        /// </summary>
        protected readonly ILogWithContext Log = Shared.Diagnostics.Log.Octopus();
        /// <summary>
        /// Shared by the parallel PerformTask calls, each of which increments it once.
        /// </summary>
        protected readonly ProgressTracker Progress = new ProgressTracker();

        protected MachineTaskController(IRelationalStore store, IWorkerFactory workerFactory, IMachineFinder machineFinder, ITaskContext taskContext,
            IHealthCheckService healthCheckService, IMachineService machineService)
        {
            Store = store;
            WorkerFactory = workerFactory;
            MachineFinder = machineFinder;
            TaskContext = taskContext;
            this.healthCheckService = healthCheckService;
            MachineService = machineService;
        }

        protected abstract string FatalSummaryMessage { get; }
        protected abstract string ExceptionMessage { get; }
        protected abstract string NoMachinesMessage { get; }
        protected abstract string ProgressMessage { get; }
        protected abstract string AffectedMachineCountMessage { get; }

        protected abstract List<Machine> GetApplicableMachines();

        public void Execute()
        {
            var applicableMachines = GetApplicableMachines();
            if (!applicableMachines.Any())
            {
                Log.Info(NoMachinesMessage);
                return;
            }

            Log.InfoFormat(AffectedMachineCountMessage, applicableMachines.Count);
            // ProgressMessage is the subclass's format string, and the total is the number of
            // applicable machines.
            Progress.Begin(ProgressMessage, applicableMachines.Count);

            // Run the healthcheck on each machine

            OctoParallel.ForEach(GetMachinePlans(applicableMachines), MaxParallelism.DefaultForMixedTasks, PerformTask, TaskContext);

            //write the summary and throw if something failed
            Progress.Complete();
            LogSummary();

            //Update Tentacles
            EnsureTentacleIsUpdated();

            // Thrown last so that the summary is written and upgrades are queued even when some
            // machines failed.
            ThrowIfAnyMachineFailed();
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        protected void LogSummary()
        {
            // Writes the recorder's online and offline listing in a Summary block, and adds the
            // fatal message when any result failed.
            using (Log.WithinBlock(Log.PlanFutureBlock("Summary")))
            {
                healthCheckService.ResultRecorder.LogSummary();

                if (!healthCheckService.ResultRecorder.WasSuccessful())
                {
                    Log.Fatal(FatalSummaryMessage);
                }
                Log.Finish();
            }
        }

        private void EnsureTentacleIsUpdated()
        {
            Log.Verbose("Checking for Tentacles to update");
            var machinesToUpgrade = new List<Machine>();

            using (var transaction = Store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(MachineTaskController)}.{nameof(EnsureTentacleIsUpdated)}"))
            {
                // If the upgrade task is running, we don't want to queue another one.
                var currentTask = transaction.Load<ServerTask>(TaskContext.TaskId);
                if (currentTask.Name.Equals("Upgrade")) return;

                // The health check results can contain more 10k items.
                // Creating a SQL query with that many id's would break.
                // Querying machines in batches rather than loading repository is a much faster option
                foreach (var healthCheckResults in healthCheckService.ResultRecorder.Results.Select(r => r.Id).BatchWithBlockSize(500))
                {
                    // Create a query returning an enumerable of Machine (not Machine row.)
                    // This allows filtering with a predicate
                    var idsQuery = transaction.Query<Machine>();
                    // Each batch holds at most 500 ids, so 1,200 results are queried as batches of
                    // 500, 500 and 200.
                    var idsQueryParameterized = idsQuery.Where("[Id] IN @ids").Parameter("ids", healthCheckResults);

                    // Now filter them using the predicate
                    var upgradeableMachines = idsQueryParameterized.Stream().Where(m => MachineService.CanTentacleBeUpdated(m));
                    machinesToUpgrade.AddRangeUnique(upgradeableMachines);
                }
            }

            // Nothing is queued when no checked machine can be updated.
            if (!machinesToUpgrade.Any()) return;

            // Named "Upgrade", which is the task name that makes this method return early when it
            // is the current task.
            var task = new ServerTask("Upgrade", "Automatically Upgrade Tentacles", DateTimeOffset.UtcNow);

            var arguments = new UpgradeTaskArguments();
            arguments.MachineIds.AddRange(machinesToUpgrade.Select(m => m.Id));

            // The arguments are stored as a JSON object holding the ids of the machines to
            // upgrade.
            task.Arguments = Newtonsoft.Json.Linq.JObject.FromObject(arguments);

            // The task is inserted in a second transaction, after the machine reads have finished.
            using (var transaction = Store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(MachineTaskController)}.{nameof(EnsureTentacleIsUpdated)}"))
            {
                transaction.Insert(task);
                transaction.Commit();
            }

            Log.Info($"A new task was queued to update Tentacle on the following machines: {MachineExtensions.ToCommaDelimitedNames(machinesToUpgrade)}");
        }

        protected void ThrowIfAnyMachineFailed()
        {
            // WasSuccessful is false when any recorded result has CausesHealthCheckToFail set.
            if (!healthCheckService.ResultRecorder.WasSuccessful())
            {
                throw new ActivityFailedException(ExceptionMessage);
            }
        }

        protected abstract IEnumerable<Planned<Machine>> GetMachinePlans(List<Machine> applicableMachines);

        protected virtual void PerformTask(Machine machine)
        {
            // Exceptions are passed to the health check service as errors, and InvokeWorkerAction
            // is handed over as the per-machine worker callback. Progress is counted once the
            // check returns.
            healthCheckService.PerformHealthCheck(machine, ExceptionHandling.TreatExceptionsAsErrors, InvokeWorkerAction);
            Progress.Increment();
        }

        protected abstract void InvokeWorkerAction(IWorker worker, Machine machine);

        protected virtual MachineHealthResult GetErrorResult(Machine machine, ScriptResult scriptResult, Exception ex)
        {
            return MachineHealthResult.FromException(machine, scriptResult, ex);
        }
    }
}
