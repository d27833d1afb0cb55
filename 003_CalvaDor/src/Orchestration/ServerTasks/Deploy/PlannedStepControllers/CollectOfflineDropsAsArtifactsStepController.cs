/*
 * Collects an artifact from each offline-drop deployment target recorded in the plan state. The
 * target documents are loaded together in one unit of work and wrapped as planned work items. They
 * are then processed in parallel up to the step's parallelism. Each item gets a fresh unit of work
 * that builds an offline-drop target from the mapped deployment target and asks it to collect the
 * artifact for its target manifest. A failing target does not stop the remaining targets from
 * being started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.Targets.OfflineDrop;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public class CollectOfflineDropsAsArtifactsStepController : IPlannedStepController
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IEndpointService endpointService;

    public CollectOfflineDropsAsArtifactsStepController(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ITaskLogFactory taskLogFactory,
        IEndpointService endpointService)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskLogFactory = taskLogFactory;
        this.endpointService = endpointService;
    }
    
    public async Task Execute(
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        ITaskLog rootTaskLog,
        PlannedStep step,
        CancellationToken cancellationToken)
    {
        // Duplicate ids in OfflineArtifactTargetIds are removed before the lookup, so a target
        // listed twice is collected once. The result is copied to an array so the list is fully
        // materialised when the unit of work returns.
        var targets = await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, IReadOnlyList<DeploymentTarget>>(
            async (deploymentTargetDocumentStore, ct) =>
            {
                var targetIds = plan.State.OfflineArtifactTargetIds.Distinct().ToArray();
                return (await deploymentTargetDocumentStore.TryGetManyAsync(targetIds, ct)).ToArray();
            },
            cancellationToken,
            nameof(Execute));

        var parallelism = planner.GetParallelism(step);
        // Each loaded target becomes a planned work item labelled with its name and tied to the
        // step's task log. The Select is lazy, so these items are created when ForEach enumerates
        // them.
        var plannedTargets = targets
            .Select(t => Planned.CreateFutureBlock(t, t.Name, taskLogFactory.GetTaskLog(step), taskLogFactory));

        // ContinueStartingNewTasks keeps launching the remaining targets after one of them throws,
        // so one bad target does not block collection from the others.
        await plannedTargets.ForEach(
            parallelism,
            async (plannedTarget, ct) =>
            {
                // Each target gets its own unit of work, so its TagTesterFactory and
                // OfflineDropTargetFactory are resolved per target rather than shared between
                // parallel branches.
                await unitOfWorkExecutor.Execute<TagTesterFactory, OfflineDropTargetFactory>(
                    async (tagTesterFactory, offlineDropTargetFactory, ct2) =>
                    {
                        var target = offlineDropTargetFactory
                            .CreateTarget(MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(plannedTarget.WorkItem, endpointService));
                        // The factory chooses the concrete target type from the mapped deployment
                        // target. Any type other than OfflineDropTarget throws, which fails only
                        // this target's branch.
                        if (target is not OfflineDropTarget offlineDropTarget)
                            throw new Exception($"Excepted type OfflineDropTarget, but received {target.GetType().Name}");
                        
                        // The target manifest is built from the plan's manifest and process, this
                        // target's mapping and the tag tester, with null as the first argument.
                        // Collection logs to the step's task log.
                        await offlineDropTarget.CollectArtifact(
                            plan.Manifest.GetTargetManifest(
                                null,
                                MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(plannedTarget.WorkItem, endpointService),
                                plan.Process,
                                tagTesterFactory
                                ), taskLogFactory.GetTaskLog(step), cancellationToken
                        );
                    },
                    ct,
                    nameof(CollectOfflineDropsAsArtifactsStepController) + "." + nameof(OctoParallel));
            },
            taskLogFactory,
            cancellationToken,
            OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
            true
        );
    }
}
