/*
 * Releases package locks on each machine that holds staged packages or staged git resources for
 * this deployment. Machine ids come from the plan's acquired-package state and are loaded as
 * deployment targets, with offline-drop targets filtered out. Each machine then becomes a planned
 * item with its own grouped log block under the step's log. Releases run in parallel up to the
 * step's parallelism, each in its own unit of work. A failed release, whether it returns false or
 * throws, is logged as a warning instead of failing the step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public class ReleasePackageLocksStepController : IReleasePackageLocksStepController, IPlannedStepController
{
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    private readonly ITaskContext taskContext;
    private readonly IEndpointService endpointService;

    public ReleasePackageLocksStepController(
        ITaskLogFactory taskLogFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ITaskContext taskContext,
        IEndpointService endpointService)
    {
        this.taskLogFactory = taskLogFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskContext = taskContext;
        this.endpointService = endpointService;
    }

    public async Task Execute(
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        ITaskLog rootTaskLog,
        PlannedStep step,
        CancellationToken cancellationToken)
    {
        // Everything this step logs, including the per-machine blocks, sits under the step's own
        // task log.
        var taskLog = taskLogFactory.GetTaskLog(step);
        var stagedPackageMachineIds = plan.State.AcquiredPackages.StagedPackagesByMachine;
        var gitResourcesByMachineId = plan.State.AcquiredGitResources.StagedPackagesByMachine;
        // A machine with both staged packages and git resources appears in both key sets, and
        // Distinct keeps one id so it is released once. Example: package keys {A, B} and git keys
        // {B, C} give [A, B, C].
        var machineIds = stagedPackageMachineIds.Keys.Concat(gitResourcesByMachineId.Keys).Distinct().ToList();

        var machines = await GetTargets(machineIds, cancellationToken);
        var machinePlans = CreateMachinePlans(machines, taskLog);
        // This also happens when every machine found has an OfflineDropEndpoint, since those are
        // filtered out before the plans are made.
        if (machinePlans.None())
        {
            taskLog.Info("There are no packages to be released.");
            return;
        }

        var parallelism = planner.GetParallelism(step);
        await ExecuteOnMachines(machinePlans, parallelism, cancellationToken);
    }

    private async Task<IReadOnlyList<DeploymentTarget>> GetTargets(IReadOnlyCollection<string> ids,
        CancellationToken cancellationToken)
    {
        // All ids are looked up together in a single unit of work before any release starts.
        var allMachines =  await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, IReadOnlyList<DeploymentTarget>>(
            async (documentStore, _) => { return await documentStore.TryGetManyAsync(ids, cancellationToken); },
            cancellationToken, nameof(GetTargets));

        // Machines whose endpoint is an OfflineDropEndpoint are left out, so no lock release is
        // attempted for them.
        return allMachines
            .Where(t => t.Endpoint is not OfflineDropEndpoint)
            .ToList();
    }


    /// <summary>
    /// Maps each machine to the executions model and gives it a grouped log block named after the
    /// machine under the step's log, so each machine's messages stay apart.
    /// </summary>
    private IReadOnlyList<Planned<ReleasePackageLocksPlan>> CreateMachinePlans(IReadOnlyList<DeploymentTarget> deploymentTargets, ITaskLog taskLog)
    {
        return deploymentTargets
            .Select(machine => Planned.Create(
                new ReleasePackageLocksPlan(MapFromMachineToExecutionsMachine.Map(machine, endpointService)),
                machine.Name,
                taskLogFactory.PlanGroupedBlock(taskLog, machine.Name)))
            .ToList();
    }

    private async Task ExecuteOnMachines(
        IReadOnlyList<Planned<ReleasePackageLocksPlan>> machinePlans,
        int parallelism,
        CancellationToken cancellationToken)
    {
        // ContinueStartingNewTasks, together with the catch below, means a failure on one machine
        // neither stops nor fails the others.
        await machinePlans.ForEach(parallelism,
            async (plannedMachinePlan, ct) =>
            {
                // Exceptions from opening the unit of work or from the releaser are reduced to a
                // warning carrying only the exception message. The step itself carries on.
                try
                {
                    await unitOfWorkExecutor.Execute<IPackageLockReleaser>(
                        async (releasePackageLockTask, ct2) =>
                        {
                            var machinePlan = plannedMachinePlan.WorkItem;
                            var executionsMachine = machinePlan.DestinationMachine;
                            // The releaser gets the mapped machine, the current server task's id
                            // and the machine's own log block, and reports success as a boolean
                            // instead of throwing.
                            var success =
                                await releasePackageLockTask.TryReleasePackageLock(executionsMachine, taskContext.TaskId, plannedMachinePlan.TaskLog, ct2);
                            if (!success)
                                // The main impact of not being able to release these is that they will occupy disk space
                                // for a while until our background cleanup willremove them.
                                plannedMachinePlan.TaskLog.Warn($"Releasing package lock for {machinePlan.DestinationMachine.Name} was unsuccessful");
                        },
                        ct, "ExecuteOnMachines");
                }
                catch (Exception e)
                {
                    plannedMachinePlan.TaskLog.Warn($"{e.Message}");
                }
            },
            taskLogFactory,
            cancellationToken,
            OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
            true);
    }

    public delegate ReleasePackageLocksStepController Factory(ITaskLogFactory taskLogFactory);
}
