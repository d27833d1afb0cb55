/*
 * Looks up the deployment targets recorded in the plan state as offline artifact targets, then
 * collects an offline drop artifact for each of them in parallel. One unit of work deduplicates
 * the recorded IDs and loads the target documents. Each loaded target is then wrapped as a planned
 * block and handed to OctoParallel. Each block runs in its own unit of work, where it builds an
 * offline drop target, resolves that target's manifest from the plan and collects the artifact
 * into the step's task log.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.OfflineDrop;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class FROZEN_CollectOfflineDropsAsArtifactsStepController(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ITaskLogFactory taskLogFactory,
        IEndpointService endpointService) : IPlannedStepController
    {
        public async Task Execute(
            ExecutionPlan plan,
            BaseExecutionPlanner planner,
            ITaskLog rootTaskLog,
            PlannedStep step,
            CancellationToken cancellationToken)
        {
            var offlineTargets = await unitOfWorkExecutor
                .Execute(
                    async (IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, CancellationToken ct) =>
                    {
                        // Distinct means a target recorded more than once is loaded, and so
                        // collected, only once.
                        var deploymentTargetIds = plan.State.OfflineArtifactTargetIds.Distinct().ToArray();
                        return (await deploymentTargetDocumentStore.TryGetManyAsync(deploymentTargetIds, ct)).ToArray();
                    },
                    cancellationToken);

            // The planner's parallelism for this step caps how many target blocks run at the same
            // time.
            var parallelism = planner.GetParallelism(step);

            await OctoParallel.ForEach(
                offlineTargets.Select(t => Planned.CreateFutureBlock(t, t.Name, taskLogFactory.GetTaskLog(step), taskLogFactory)),
                parallelism,
                async (plannedTarget, ct2) =>
                {
                    // Each target gets its own unit of work, so the tag tester and target factory
                    // are resolved per block rather than shared across parallel blocks.
                    await unitOfWorkExecutor.Execute(async (TagTesterFactory tagTesterFactory, FROZEN_OfflineDropTargetFactory offlineDropTargetFactory, CancellationToken ct) =>
                        {
                            var target = offlineDropTargetFactory.CreateTarget(MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(plannedTarget.WorkItem, endpointService));
                            // The factory's result is checked rather than cast, so a target that
                            // does not map to an offline drop target, or a null result, fails this
                            // block with the received type name.
                            if (target is not FROZEN_OfflineDropTarget offlineDropTarget)
                            {
                                throw new Exception($"Excepted type FROZEN_OfflineDropTarget, but received {target?.GetType().Name ?? "null"}");
                            }
                            // The manifest is resolved from a second mapping of the same work
                            // item, passing null as the first argument, together with the plan's
                            // process and this block's tag tester factory.
                            await offlineDropTarget.CollectArtifact(
                                plan.Manifest.GetTargetManifest(null, MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(plannedTarget.WorkItem, endpointService), plan.Process, tagTesterFactory),
                                taskLogFactory.GetTaskLog(step),
                                cancellationToken);
                        },
                        ct2,
                        "FROZEN_CollectOfflineDropsAsArtifactsStepController.OctoParallel");
                },
                taskLogFactory,
                cancellationToken,
                OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
                true);
        }
    }
}
