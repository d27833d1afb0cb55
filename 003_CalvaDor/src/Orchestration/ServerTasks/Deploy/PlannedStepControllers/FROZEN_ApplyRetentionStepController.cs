/*
 * Cleans old deployment data off each deployment target named in the plan's retention records,
 * using the execution's tentacle retention period. Execute first calls ShouldApplyRetentionPolicy,
 * which logs, registers the step's variables and returns false when the period keeps everything.
 * Otherwise ApplyRetentionPolicy loads the targets in one unit of work and merges each target's
 * retention tokens. It then runs one future block per target in parallel, cleaning each token in
 * its own child log block. A failed clean is logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class FROZEN_ApplyRetentionStepController : IPlannedStepController
    {
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public FROZEN_ApplyRetentionStepController(ITaskLogFactory taskLogFactory, IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task Execute(ExecutionPlan plan, BaseExecutionPlanner planner, ITaskLog rootTaskLog, PlannedStep step, CancellationToken cancellationToken)
        {
            var (shouldApplyRetentionPolicy, tentacleRetentionPolicy) = ShouldApplyRetentionPolicy(plan, planner, step);
            if (shouldApplyRetentionPolicy)
                await ApplyRetentionPolicy(tentacleRetentionPolicy, plan, planner, step, cancellationToken);
        }
        
        public (bool, RetentionPeriod) ShouldApplyRetentionPolicy( ExecutionPlan plan, BaseExecutionPlanner planner, PlannedStep step)
        {
            // The step's variables go in at one past the last process step, so a process with 3
            // steps registers this step at 4.
            plan.AddStepVariablesToManifest(step, plan.Process.Steps.Count + 1);

            var taskLog = taskLogFactory.GetTaskLog(step);
            taskLog.Info("Apply retention policies...");

            var tentacleRetentionPolicy = plan.Execution.TentacleRetentionPeriod;
            // A keep-forever period returns before any targets are loaded, so nothing is cleaned.
            if (tentacleRetentionPolicy.ShouldKeepForever)
            {
                taskLog.Info("Tentacle retention policy set to 'keep all'");
                return (false, tentacleRetentionPolicy);
            }

            return (true, tentacleRetentionPolicy);
        }

        public async Task ApplyRetentionPolicy(
            RetentionPeriod tentacleRetentionPolicy, ExecutionPlan plan, BaseExecutionPlanner planner,
            PlannedStep step, CancellationToken cancellationToken)
        {
            // Distinct makes several retention records that share a machine id cost a single
            // lookup. The result is materialised to an array inside the unit-of-work delegate.
            var deploymentTargets = await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, IReadOnlyList<DeploymentTarget>>(
                async (deploymentTargetDocumentStore, ct) =>
                    (await deploymentTargetDocumentStore.TryGetManyAsync(plan.State.RetentionProcessing.Select(x => x.MachineId).Distinct().ToArray(), ct)).ToArray(),
                cancellationToken,
                nameof(ApplyRetentionPolicy)
            );

            // Groups retention records by machine id. A target with records holding tokens {a,b}
            // and {b,c} gets {a,b,c} after the SelectMany and Distinct below.
            var tokenLookup = plan.State.RetentionProcessing.ToLookup(p => p.MachineId);

            var machinePlans = deploymentTargets.Select(t =>
                Planned.CreateFutureBlock(
                    new
                    {
                        Machine = t,
                        // We just need to clean each of the tokens from each lookup match
                        RetentionPolicySets = tokenLookup[t.Id].SelectMany(x => x.RetentionTokens).Distinct().ToArray(),
                    },
                    t.Name,
                    taskLogFactory.GetTaskLog(step),
                    taskLogFactory
                )
            ).ToArray();

            // The planner's parallelism for this step bounds how many targets are cleaned at once.
            var parallelism = planner.GetParallelism(step);
            // The failure mode below keeps starting blocks for the remaining targets after one
            // target's task fails.
            await OctoParallel.ForEach(
                machinePlans,
                parallelism,
                async (plannedMachinePlan, ct) =>
                {
                    var machinePlan = plannedMachinePlan.WorkItem;
                    // Tokens for one target are cleaned one after another, each under its own
                    // child log block.
                    foreach (var retentionPolicySet in machinePlan.RetentionPolicySets)
                    {
                        var childBlock = taskLogFactory.CreateBlock(plannedMachinePlan.TaskLog,
                            "Applying retention policy using {0} {1} to set {2}",
                            tentacleRetentionPolicy.QuantityToKeep.ToString(), tentacleRetentionPolicy.Unit.ToString(), retentionPolicySet);
                        try
                        {
                            // Each call resolves the guidance, the retention task and the
                            // transient-error executor from a unit of work. The transient-error
                            // executor wraps guidance, and guidance wraps Clean. Each layer passes
                            // its own cancellation token inward.
                            await unitOfWorkExecutor.Execute<IGuidance, IFROZEN_RetentionPolicyTask, ITransientErrorDetectionExecutor>(
                                async (guidance, retentionPolicyTask, transientErrorDetectionExecutor, ct2) =>
                                    await transientErrorDetectionExecutor.Execute(
                                        ct3 => guidance.Execute(async ct4 => 
                                            await retentionPolicyTask.Clean(plan, machinePlan.Machine, tentacleRetentionPolicy, retentionPolicySet, childBlock, ct4),
                                        $"Apply retention policy on {machinePlan.Machine.Name}", true, childBlock, null, ct3),
                                        plan, taskLogFactory.GetTaskLog(step), ct2, machinePlan.Machine),
                                        ct, "ExecutionTaskSubController.FROZEN_ApplyRetentionStepController.OctoParallel");
                        }
                        catch (Exception e)
                        {
                            // Catching here keeps one failing token from stopping the target's
                            // remaining tokens. Only the exception message is kept, as a warning
                            // on that token's block.
                            childBlock.Warn(e.Message);
                        }

                        // Reached after success or a caught failure, so every child block is
                        // closed.
                        taskLogFactory.Finish(childBlock);
                    }
                },
                taskLogFactory,
                cancellationToken,
                OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
                true);

            // The step's log is closed only after every target's block has run.
            taskLogFactory.Finish(taskLogFactory.GetTaskLog(step));
        }
    }
}
