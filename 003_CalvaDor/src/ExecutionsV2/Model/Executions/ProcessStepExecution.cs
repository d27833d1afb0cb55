/*
 * Runs one process step by fanning it out into per-target machine executions and driving them
 * through an OctoParallel coordinator. StartStep resolves the step's parallelism, target tasks and
 * failure policy, stores one MachineExecution per task, then starts OctoParallel. HandleStep later
 * routes each incoming message to the same coordinator. Both paths rebuild the machine-level props
 * by finding the step in the deployment plan, and both return a failed outcome if it is missing.
 * MachineExecutions and OctoParallel are the state shared between the start call and later message
 * calls, so a message handled before StartStep would see an empty MachineExecutions list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ProcessStepExecution : StepExecutionBase
    {
        /// <summary>
        /// The step's correlation id comes from the planned step's log context; the lazy loader is
        /// optional and is kept for the MachineExecutions getter.
        /// </summary>
        public ProcessStepExecution(StepExecutionId id, PlannedStep plannedStep, TraceParent traceParent, ActivitySpanId spanId, ILazyLoader lazyLoader = null)
            : base(id, plannedStep, plannedStep.LogContext.CorrelationId, traceParent, spanId)
        {
            LazyLoader = lazyLoader;
        }

        private List<MachineExecution> machineExecutions;

        /// <summary>
        /// Loads the collection through LazyLoader when it has not been loaded yet; if the result
        /// is still null, an empty list is created and kept, so readers never get null.
        /// </summary>
        public List<MachineExecution> MachineExecutions
        {
            get => LazyLoader.Load(this, ref machineExecutions) ?? (machineExecutions = new());
            private set => machineExecutions = value;
        }

        public byte[] DataVersion { get; private set; }

        // This allows us to lazy load our private collections
        public ILazyLoader LazyLoader { get; }

        /// <summary>
        /// Coordinator for the machine executions; it starts as a fresh instance and is reused
        /// across StartStep and every HandleStep call for this step.
        /// </summary>
        public ExecutionsOctoParallel OctoParallel { get; private set; } = new();

        public override string StepType => "Process";

        public override async Task<ExecutionOutcome> StartStep(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
        {
            // Wrapping the lookup in Result.CreateAsync turns any exception, including the
            // NotSupportedException for an unsupported machine selection, into a
            // KnownExecutionError, so the step returns a failed outcome instead of throwing.
            var getMachineTaskListResult = await Result<(int, IReadOnlyCollection<Planned<ExecutionsDeploymentTarget>>, OnTaskFailure)>.CreateAsync(async ct =>
            {
                return await GetPropertiesForStepExecution(stepExecutionProps.DeploymentPlan,
                                                           stepExecutionProps.DeploymentPlanner,
                                                           PlannedStep,
                                                           stepExecutionProps.MachineSelectionResolver,
                                                           stepExecutionProps.TaskLogFactory,
                                                           stepExecutionProps.WorkerNameResolver,
                                                           stepExecutionProps.MachineTasksForAllInTargetRoles,
                                                           ct);
            }, executionCancellation);


            if (getMachineTaskListResult.HasError)
            {
                return ExecutionOutcome.Failed(getMachineTaskListResult.Error);
            }

            var (parallelism,
                    machineTasks,
                    onTaskFailure) = getMachineTaskListResult.Value;

            // Replaces the collection with one MachineExecution per planned target task. Each gets
            // a trace parent built from this step's trace id, span id and flags, which makes the
            // step's span the parent, plus a new random span id of its own. For example, three
            // targets give three machine executions that share the step's trace id but have
            // distinct span ids.
            MachineExecutions = machineTasks
                                .Select(mt => MachineExecution.Create(PlannedStep,
                                                                      mt.WorkItem,
                                                                      mt.Name,
                                                                      mt.CorrelationId,
                                                                      stepExecutionProps.ServerTaskCorrelationId,
                                                                      new(TraceParent.TraceId, SpanId, TraceParent.TraceFlags),
                                                                      ActivitySpanId.CreateRandom()))
                                .ToList();

            // Metrics are updated only when the step is registered in ExecutionMetrics; otherwise
            // the null-conditional call skips it.
            stepExecutionProps.ExecutionMetrics.GetStep(Id)?.SetMachineCount(MachineExecutions.Count);

            // This lookup runs after MachineExecutions is assigned, so a missing step still leaves
            // the machine executions set even though the outcome is failed.
            MachineExecutionProps machineExecutionProps = GetMachineExecutionProps(stepExecutionProps);

            if (machineExecutionProps == null)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Planned Step '{PlannedStep.StepId}' cannot be found in the ExecutionPlan"));
            }

            // Hands the computed parallelism and failure policy to OctoParallel, and its outcome
            // becomes the step's outcome.
            return await OctoParallel.Start(CreateOctoParallelProps(machineExecutionProps), parallelism, onTaskFailure, executionCancellation);
        }

        public override async Task<ExecutionOutcome> HandleStep(StepExecutionProps stepExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            // Props are rebuilt for each message rather than stored, so the step lookup can fail
            // here even if it succeeded at start.
            MachineExecutionProps machineExecutionProps = GetMachineExecutionProps(stepExecutionProps);

            if (machineExecutionProps == null)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Planned Step '{PlannedStep.StepId}' cannot be found in the ExecutionPlan"));
            }

            return await OctoParallel.Handle(CreateOctoParallelProps(machineExecutionProps), message, executionCancellation);
        }

        /// <summary>
        /// Pairs the machine props with this step's MachineExecutions and with the task log factory
        /// and slot processor taken from those props.
        /// </summary>
        OctoParallelProps<MachineExecutionProps, MachineExecution> CreateOctoParallelProps(MachineExecutionProps props)
        {
            return new(props, MachineExecutions, props.TaskLogFactory, props.SlotProcessor);
        }

        MachineExecutionProps GetMachineExecutionProps(StepExecutionProps stepExecutionProps)
        {
            // Prefers the step's entry in CurrentSteps and falls back to PlannedSteps, matching on
            // StepId; the first match in each list wins.
            PlannedStep? targetStep = stepExecutionProps.DeploymentPlan.State.CurrentSteps.FirstOrDefault(s => s.StepId == PlannedStep.StepId) ??
                                      stepExecutionProps.DeploymentPlan.State.PlannedSteps.FirstOrDefault(s => s.StepId == PlannedStep.StepId);

            if (targetStep == null)
            {
                // Null tells both callers that the step is absent from the plan, and each turns it
                // into a general error outcome.
                return null;
            }

            return new(Id, stepExecutionProps, targetStep);
        }

        static async Task<(int parallelism, IReadOnlyCollection<Planned<ExecutionsDeploymentTarget>>, OnTaskFailure)>
            GetPropertiesForStepExecution(ExecutionPlan deploymentPlan,
                                          BaseExecutionPlanner deploymentPlanner,
                                          PlannedStep step,
                                          IMachineSelectionResolver machineSelectionResolver,
                                          ITaskLogFactory taskLogFactory,
                                          IWorkerNameResolver workerNameResolver,
                                          IMachineTasksForAllInTargetRoles machineTasksForAllInTargetRoles,
                                          IExecutionCancellation executionCancellation)
        {
            // Parallelism, machine selection, the step's task log and its worker are all resolved
            // before branching; the log and worker are needed by both supported selections.
            var parallelism = deploymentPlanner.GetParallelism(step);

            var targetMachineSelection = await machineSelectionResolver.ResolveMachineSelection(step, executionCancellation);

            var stepTaskLog = taskLogFactory.GetTaskLog(step);

            var workerForStep = await workerNameResolver.WorkerNameForStep(step, executionCancellation);

            IReadOnlyCollection<Planned<ExecutionsDeploymentTarget>> deploymentTargetTasks;
            // Stays null unless the AllInTargetRoles branch supplies a machine-based action, and a
            // null action makes the step non-rolling.
            PlannedAction machineBasedAction = null;

            switch (targetMachineSelection)
            {
                case MachineSelection.AllInTargetRoles:
                    (deploymentTargetTasks, machineBasedAction) = await machineTasksForAllInTargetRoles.GetMachineTasksForAllInTargetRoles(deploymentPlan,
                                                                                                                                          deploymentPlanner,
                                                                                                                                          step,
                                                                                                                                          stepTaskLog,
                                                                                                                                          taskLogFactory,
                                                                                                                                          workerForStep,
                                                                                                                                          executionCancellation);
                    break;
                case MachineSelection.None:
                    // With no target selection, the step runs as a single future block with a null
                    // target on the step's worker, so exactly one machine execution is created.
                    deploymentTargetTasks = new[] { Planned.CreateFutureBlock<ExecutionsDeploymentTarget>(null, workerForStep, stepTaskLog, taskLogFactory) };
                    break;
                default:
                    // Any other selection value throws here, and StartStep's Result wrapper
                    // reports it as a failed outcome.
                    throw new NotSupportedException($"{targetMachineSelection} is not a supported {nameof(MachineSelection)}");
            }

            // Rolling deployments use StopEventually; every other step, including one with no
            // machine-based action, uses Continue.
            var onTaskFailure = ExecutesAsARollingDeployment(deploymentPlanner, machineBasedAction)
                ? OnTaskFailure.StopEventually
                : OnTaskFailure.Continue;

            return (parallelism, deploymentTargetTasks, onTaskFailure);
        }

        /// <summary>
        /// A step counts as rolling only when it has a machine-based action and the planner returns
        /// a window size for it; a window with no value means not rolling.
        /// </summary>
        static bool ExecutesAsARollingDeployment(BaseExecutionPlanner planner, PlannedAction machineBasedAction)
        {
            if (machineBasedAction == null)
            {
                return false;
            }

            return planner.TryGetRollingDeploymentWindowSize(machineBasedAction).HasValue;
        }
    }
}
