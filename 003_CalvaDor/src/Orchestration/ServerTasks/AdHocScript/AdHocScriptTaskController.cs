/*
 * Runs an ad hoc script task on the server itself, on workers or on deployment targets, chosen
 * from the task arguments. Each path first gathers its targets and one shared VariableCollection
 * inside a single unit of work. It then wraps every target in a planned block and runs the script
 * for each block in parallel. Each run has its own unit of work and its own child task log. Server
 * task cleanup for the AdHocScript name runs before any of this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.AdHocScript
{
    /// <summary>
    /// Binds this controller to tasks named AdHocScript, whose arguments arrive as
    /// ScriptTaskArguments.
    /// </summary>
    [TaskController("AdHocScript", typeof(ScriptTaskArguments))]
    class AdHocScriptTaskController : ITaskController
    {
        readonly ScriptTaskArguments arguments;
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        /// <summary>
        /// Task-level log: it receives the no-target warnings and is the parent log passed when
        /// planned blocks are created, while per-block logs come from taskLogFactory.
        /// </summary>
        readonly ITaskLog taskLog;

        public AdHocScriptTaskController(ScriptTaskArguments arguments, 
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLog taskLog)
        {
            this.arguments = arguments;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // Cleanup finishes in its own unit of work before any target is chosen or any script
            // starts.
            await unitOfWorkExecutor.Execute<IServerTaskCleaner>(async (serverTaskCleaner, ct) => 
                    await serverTaskCleaner.PerformCleanup("AdHocScript", ct),
                cancellationToken, "AdHocScriptTaskController.Execute");
            
            // Order matters here. A server target type wins even when worker or pool ids are also
            // set. Otherwise any worker or pool id selects workers, and only with none of these do
            // deployment targets run.
            if (arguments.TargetType == ScriptTaskTarget.CalvaDor)
            {
                await ExecuteOnCalvaDor(cancellationToken);
            } 
            else if (arguments.WorkerIds.Any() || arguments.WorkerPoolIds.Any())
            {
                await ExecuteOnWorkers(cancellationToken);
            }
            else
            {
                await ExecuteOnDeploymentTargets(cancellationToken);
            }
        }

        async Task ExecuteOnWorkers(CancellationToken cancellationToken)
        {
            // The first unit of work fills this list and the code reads it after that unit of work
            // ends, so the list is declared outside it.
            var targets = new List<Worker>();
            var variables = new VariableCollection();
            
            await unitOfWorkExecutor.Execute<IAdHocScriptTaskService>(async (service, ct) =>
            {
                var workersLoaded = await service.LoadWorkers(targets, taskLog, ct);
                targets.AddRange(workersLoaded);

                // Returning here leaves targets empty, so the parallel loop below starts no runs
                // and the task ends with only this warning.
                if (targets.None())
                {
                    taskLog.Warn("There are no active workers.");
                    return;
                }

                // Variables from every worker go into one collection, and each later run receives
                // the whole collection.
                foreach (var worker in targets)
                {
                    await service.CollectVariables(variables, worker, ct);
                }

                await service.CollectPropertyVariables(variables, ct);
                await service.CollectScriptProperties(variables, ct);
            }, cancellationToken);

            // Each worker becomes a named block with its own correlation id. ForEach runs the
            // blocks up to the mixed-task parallelism limit and is given ContinueStartingNewTasks
            // as its failure policy.
            await targets
                .Select(w => (w, name: $"Run script on: {w.Name}"))
                .Select(a => Planned.CreateFutureBlock(a.w, a.name, taskLog, taskLogFactory))
                .ForEach(Core.Tasks.MaxParallelism.DefaultForMixedTasks, async (plannedWorker, ct) =>
                {
                    // Each run gets its own unit of work rather than sharing the one used for
                    // loading and variable collection.
                    await unitOfWorkExecutor.Execute<IAdHocScriptTaskService>(async (service, ct) =>
                    {
                        // The activity is named after the block, covers only this script run and
                        // ends when the lambda exits.
                        using var opentelemetryActivity = ActivitySources.Default.StartActivity(plannedWorker.Name, ActivityKind.Internal);
                        // Script output goes to the block's own log, looked up by its correlation
                        // id, not to the task-level log.
                        var workerTaskLog = taskLogFactory.Create(plannedWorker.CorrelationId);
                        await service.RunScript(plannedWorker.WorkItem, variables, workerTaskLog, ct);
                    }, ct);
                }, taskLogFactory, cancellationToken, OctoParallel.OnTaskFailure.ContinueStartingNewTasks);
        }
        
        async Task ExecuteOnDeploymentTargets(CancellationToken cancellationToken)
        {
            var targets = new List<DeploymentTarget>();
            var variables = new VariableCollection();
            
            await unitOfWorkExecutor.Execute<IAdHocScriptTaskService>(async (service, ct) =>
            {
                // Reassigning the captured local makes the loaded list visible after the lambda.
                // An empty result warns and, as with workers, leads to no runs.
                targets = await service.LoadDeploymentTargets(taskLog, ct);
                if (targets.Count == 0)
                {
                    taskLog.Warn("There are no active target machines.");
                    return;
                }

                foreach (var target in targets)
                {
                    await service.CollectVariables(variables, target, ct);
                }

                await service.CollectPropertyVariables(variables, ct);
                await service.CollectScriptProperties(variables, ct);
            }, cancellationToken);
            
            // Same fan-out as for workers, except that the blocks come from CreateBlock instead of
            // CreateFutureBlock.
            await targets
                .Select(m => (m, name: $"Run script on: {m.Name}"))
                .Select(a => Planned.CreateBlock(a.m, a.name, taskLog, taskLogFactory))
                .ForEach(Core.Tasks.MaxParallelism.DefaultForMixedTasks, async (plannedWorker, ct) =>
                {
                    await unitOfWorkExecutor.Execute<IAdHocScriptTaskService>(async (service, ct) =>
                    {
                        using var opentelemetryActivity =
                            ActivitySources.Default.StartActivity(plannedWorker.Name, ActivityKind.Internal);
                        var workerTaskLog = taskLogFactory.Create(plannedWorker.CorrelationId);
                        await service.RunScript(plannedWorker.WorkItem, variables, workerTaskLog, ct);
                    }, ct);
                }, taskLogFactory, cancellationToken, OctoParallel.OnTaskFailure.ContinueStartingNewTasks);
        }

        async Task ExecuteOnCalvaDor(CancellationToken cancellationToken)
        {
            var variables = new VariableCollection();
            await unitOfWorkExecutor.Execute<IAdHocScriptTaskService>(async (service, ct) =>
            {
                // Both checks run before variables are collected or any block is created.
                await service.EnsureBuiltInWorkerEnabled(ct);
                service.EnsureNotRunningOnOctopusCloud();
                await service.CollectPropertyVariables(variables, ct);
                await service.CollectScriptProperties(variables, ct);
                // The PowerShell edition variable is set to Core only when this returns true;
                // otherwise this step adds no edition variable.
                if (LocalScriptRunner.UsePSCoreOnWindows())
                    variables.Add(SpecialVariables.Action.PowerShell.Edition, "Core");
            }, cancellationToken);

            // A single block with a null work item stands for the server itself, so one run goes
            // through the same ForEach, unit-of-work and per-block logging path as the
            // multi-target cases.
            await new[] { Planned.CreateBlock<DeploymentTarget>(null, "Run script on CalvaDor", taskLog, taskLogFactory), }
                .ForEach(Core.Tasks.MaxParallelism.DefaultForMixedTasks, async (plannedWorker, ct) =>
                {
                    await unitOfWorkExecutor.Execute<IAdHocScriptTaskService>(async (service, ct) =>
                    {
                        using var opentelemetryActivity = ActivitySources.Default.StartActivity(plannedWorker.Name, ActivityKind.Internal);
                        var workerTaskLog = taskLogFactory.Create(plannedWorker.CorrelationId);
                        await service.RunScript(plannedWorker.WorkItem, variables, workerTaskLog, ct);
                    }, ct);
                }, taskLogFactory, cancellationToken, OctoParallel.OnTaskFailure.ContinueStartingNewTasks);
        }
    }
}
