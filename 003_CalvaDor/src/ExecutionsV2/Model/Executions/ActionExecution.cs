/*
 * Runs one planned action of a step, optionally on behalf of a deployment target, and reports its
 * outcome. StartInternal resolves the target usage, worker name and task log, checks run
 * conditions, then starts a chain of a transient-error-detection execution wrapping a guidance
 * execution wrapping a dispatcher execution. HandleInternal sends later messages into that same
 * stored chain. It rebuilds the dispatcher props from the task log correlation id and worker name
 * kept by StartInternal, so StartInternal must run first. Both paths end in
 * ProcessExecutionOutcome and GetFinalResultAndSetState, which on completion finish the target
 * task log and publish a completed event.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Properties;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ActionExecution : CompletableGenericExecution<ActionExecutionProps>
    {
        ActionExecution(ActionExecutionId id, int executionOrder, string plannedActionId, TraceParent traceParent, ActivitySpanId spanId)
        {
            Id = id;
            ExecutionOrder = executionOrder;
            PlannedActionId = plannedActionId;
            TraceParent = traceParent;
            SpanId = spanId;
        }

        /// <summary>
        /// Used by Create; the target passed here is only acted on once GetTaskLogForAction sets
        /// UseDeploymentTargetOnBehalfOf.
        /// </summary>
        ActionExecution(ActionExecutionId id, int executionOrder, string plannedActionId, ExecutionsDeploymentTarget deploymentTargetOnBehalfOf, TraceParent traceParent, ActivitySpanId spanId)
        {
            Id = id;
            ExecutionOrder = executionOrder;
            PlannedActionId = plannedActionId;
            DeploymentTargetOnBehalfOf = deploymentTargetOnBehalfOf;
            TraceParent = traceParent;
            SpanId = spanId;
        }
        
        /// <summary>
        /// Each call generates a new ActionExecutionId, so two calls with equal arguments give
        /// distinct executions.
        /// </summary>
        public static ActionExecution Create(int executionOrder, string plannedActionId, ExecutionsDeploymentTarget executionsDeploymentTarget, TraceParent traceParent, ActivitySpanId spanId)
        {
            return new ActionExecution(new ActionExecutionId(), executionOrder, plannedActionId, executionsDeploymentTarget, traceParent, spanId);
        }

        public ActionExecutionId Id { get; private set; }
        public int ExecutionOrder { get; private set; }
        public string PlannedActionId { get; private set; }
        /// <summary>
        /// Null until GetTaskLogForAction succeeds; later steps recreate the task log from this id
        /// instead of resolving it again.
        /// </summary>
        public CorrelationId? TaskLogForActionAndTargetCorrelationId { get; private set; }
        /// <summary>
        /// Set by the target resolver during GetTaskLogForAction; while false, the action runs with
        /// no target context even if DeploymentTargetOnBehalfOf is set.
        /// </summary>
        public bool UseDeploymentTargetOnBehalfOf { get; private set; }
        public ExecutionsDeploymentTarget DeploymentTargetOnBehalfOf { get; private set; }
        /// <summary>
        /// Resolved once in GetTaskLogForAction and required again by every
        /// GetDispatcherExecutionProps call via GetWorkerNameOrThrow.
        /// </summary>
        public string WorkerName { get; private set; }
        /// <summary>
        /// Kept between calls so HandleInternal can pass incoming messages to the chain
        /// StartInternal built.
        /// </summary>
        public TransientErrorDetectionForActionDispatcherExecution TransientErrorDetectionExecution { get; private set; }
        public byte[] DataVersion { get; private set; }
        public TraceParent TraceParent { get; private set; }
        public ActivitySpanId SpanId { get; private set; }
        /// <summary>
        /// Used as the start of the trace activity emitted at completion; when null, completion
        /// falls back to the current instant.
        /// </summary>
        public Instant? StartTime { get; private set; }
        /// <summary>
        /// Example: with UseDeploymentTargetOnBehalfOf true and a target web01 this yields web01;
        /// with it false it yields null whatever target was given.
        /// </summary>
        private ExecutionsDeploymentTarget DeploymentTargetToExecuteOn => UseDeploymentTargetOnBehalfOf ? DeploymentTargetOnBehalfOf : null;

        protected override async Task<ExecutionOutcome> StartInternal(ActionExecutionProps actionExecutionProps, IExecutionCancellation executionCancellation)
        {
            // Recorded first so the activity emitted at completion spans the whole action,
            // including the failures below.
            StartTime = actionExecutionProps.StepExecutionProps.Clock.GetCurrentInstant();
            var plannedAction = actionExecutionProps.GetPlannedAction(PlannedActionId);
            Activity.Current?.SetTag("octopus.tasks.action.id", plannedAction.ActionId);

            // Resolving through Result.CreateAsync delivers a failure as taskLogResult.Error,
            // which the next line turns into a Failed outcome through the normal completion path.
            Result<ITaskLog> taskLogResult = await Result<ITaskLog>.CreateAsync(
                cancellability => GetTaskLogForAction(actionExecutionProps, plannedAction, cancellability),
                executionCancellation);
            if (taskLogResult.HasError) return await GetFinalResultAndSetState(actionExecutionProps, ExecutionOutcome.Failed(taskLogResult.Error), executionCancellation);
            
            // The command is built again inside GetDispatcherExecutionProps; this copy feeds the
            // run-condition check and the dispatcher choice.
            var actionCommand = actionExecutionProps.DeploymentPlanner.CreateCommand(plannedAction);
            var runConditionResult = CheckActionRunCondition(
                                actionExecutionProps.DeploymentPlanner,
                                actionExecutionProps.PlannedStep,
                                DeploymentTargetToExecuteOn,
                                plannedAction,
                                actionCommand,
                                taskLogResult.Value,
                                actionExecutionProps.StepExecutionProps.TagTesterFactory);
            // A run-condition error goes through the completion path, like other failures.
            if (runConditionResult.HasError) return await GetFinalResultAndSetState(actionExecutionProps, ExecutionOutcome.Failed(runConditionResult.Error), executionCancellation);
            // A false run condition completes the action without error, but the false flag stops
            // the completed event from being published; the target task log is still finished.
            if (runConditionResult.Value is false) return await GetFinalResultAndSetState(actionExecutionProps, ExecutionOutcome.Complete(), executionCancellation, actionPassedRunConditionsCheck: false);

            // Only actions that passed their run conditions get version and environment details in
            // their log.
            LogCalvaDorInformation(taskLogResult.Value);
            
            // Nesting order: transient error detection wraps guidance, which wraps the chosen
            // dispatcher; only the outermost is started and stored.
            var actionDispatcherExecution = await CreateActionDispatcherExecution(actionExecutionProps, actionCommand, executionCancellation);
            var guidanceExecution = new GuidanceForActionDispatcherExecution(new GuidanceExecutionId(), actionDispatcherExecution);
            TransientErrorDetectionExecution = new TransientErrorDetectionForActionDispatcherExecution(new TransientErrorDetectionExecutionId(), guidanceExecution);
            var dispatcherExecutionProps = GetDispatcherExecutionProps(actionExecutionProps, taskLogResult.Value, DeploymentTargetToExecuteOn);
            var transientErrorDetectionOutcome = await TransientErrorDetectionExecution.Start(dispatcherExecutionProps, executionCancellation);

            // The chain may return Executing, in which case later messages arrive through
            // HandleInternal.
            return await ProcessExecutionOutcome(actionExecutionProps, transientErrorDetectionOutcome, executionCancellation);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(ActionExecutionProps actionExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            // Throws when a message arrives before StartInternal built the chain.
            var transientErrorDetectionExecution = TransientErrorDetectionExecution
                                                   ?? throw new InvalidOperationException(
                                                       "This should not happen! TransientErrorDetectionExecution must not be null at this stage of the execution.");
            
            // The task log comes from the stored correlation id, so this throws if StartInternal
            // never resolved one.
            var dispatcherExecutionProps = GetDispatcherExecutionProps(actionExecutionProps, GetTaskLogForActionAndTargetOrThrow(actionExecutionProps), DeploymentTargetToExecuteOn);
            var outcome = await transientErrorDetectionExecution.Handle(dispatcherExecutionProps, message, executionCancellation);
            return await ProcessExecutionOutcome(actionExecutionProps, outcome, executionCancellation);
        }

        /// <summary>
        /// Called from both StartInternal and HandleInternal; both pass DeploymentTargetToExecuteOn
        /// as the target, so the guidance callback and the props see the same target.
        /// </summary>
        DispatcherExecutionProps GetDispatcherExecutionProps(ActionExecutionProps actionExecutionProps, ITaskLog inExecutionContextTaskLog, ExecutionsDeploymentTarget inExecutionContextDeploymentTarget)
        {
            // The guidance exclude callback is built from the name and id of
            // DeploymentTargetToExecuteOn, or nulls when no target is used.
            var guidanceExcludeCallback = actionExecutionProps.DeploymentPlanner.GetGuidanceExcludeCallback(DeploymentTargetToExecuteOn?.Name, DeploymentTargetToExecuteOn?.Id, inExecutionContextTaskLog);
            var action = actionExecutionProps.GetPlannedAction(PlannedActionId);
            var actionCommand = actionExecutionProps.DeploymentPlanner.CreateCommand(action);

            // GetWorkerNameOrThrow at the end throws if the worker name was never resolved.
            return new DispatcherExecutionProps(actionExecutionProps.StepExecutionProps,
                                                actionExecutionProps.StepExecutionId,
                                                actionExecutionProps.MachineExecutionId,
                                                Id,
                                                actionCommand,
                                                actionExecutionProps.StepExecutionProps.ProcessStepExecutionActionHandlerResolver,
                                                actionExecutionProps.RootCorrelationId,
                                                actionExecutionProps.InContextCorrelationId,
                                                inExecutionContextTaskLog.CorrelationId.ToCorrelationId(),
                                                inExecutionContextDeploymentTarget,
                                                actionExecutionProps.InContextTargetId,
                                                guidanceExcludeCallback,
                                                GetWorkerNameOrThrow());
        }

        /// <summary>
        /// Order matters: target usage is resolved first because DeploymentTargetToExecuteOn
        /// depends on it, the worker name depends on that target, and the task log depends on both.
        /// </summary>
        async Task<ITaskLog> GetTaskLogForAction(
            ActionExecutionProps actionExecutionProps,
            PlannedAction plannedAction,
            IExecutionCancellation executionCancellation)
        {
            UseDeploymentTargetOnBehalfOf = await actionExecutionProps.StepExecutionProps.DeploymentTargetForActionResolver.IsTargetUsed(actionExecutionProps.PlannedStep, DeploymentTargetOnBehalfOf, plannedAction, executionCancellation);
            
            WorkerName = await actionExecutionProps.StepExecutionProps.WorkerNameResolver.WorkerNameForActionAndTarget(plannedAction, DeploymentTargetToExecuteOn, executionCancellation);
            
            var taskLogForActionAndTarget = await actionExecutionProps.StepExecutionProps.TaskLogForActionAndTargetResolver.GetTaskLogForActionAndTarget(actionExecutionProps.DeploymentPlan,
                                                                                                                                                        actionExecutionProps.PlannedStep,
                                                                                                                                                        plannedAction,
                                                                                                                                                        DeploymentTargetToExecuteOn,
                                                                                                                                                        actionExecutionProps.InContextTaskLog,
                                                                                                                                                        WorkerName,
                                                                                                                                                        executionCancellation);
            // Stored so HandleInternal, failure handling and CompleteTaskLogForTarget can recreate
            // this log without resolving again.
            TaskLogForActionAndTargetCorrelationId = taskLogForActionAndTarget.CorrelationId.ToCorrelationId();
            return taskLogForActionAndTarget;
        }

        async Task<ExecutionOutcome> ProcessExecutionOutcome(ActionExecutionProps actionExecutionProps, ExecutionOutcome executionOutcome, IExecutionCancellation executionCancellation)
        {
            
            // Still executing or finished without error passes straight to completion; only an
            // error reaching here marks the action failed.
            if (executionOutcome.Status == ExecutionStatus.Executing || executionOutcome.HasError is false)
                return await GetFinalResultAndSetState(actionExecutionProps, executionOutcome, executionCancellation);
            
            var taskLogForActionAndTarget = GetTaskLogForActionAndTargetOrThrow(actionExecutionProps);
            var plannedAction = actionExecutionProps.GetPlannedAction(PlannedActionId);
            // Records the failure in the planner and logs its detail to the action's target log
            // before the outcome is built.
            FailActionAndLogIfNotActivityFailed(actionExecutionProps.DeploymentPlanner, plannedAction, executionOutcome.ExecutionError, taskLogForActionAndTarget);
            // The action-failed message names DeploymentTargetOnBehalfOf even when it is not used,
            // falling back to the worker name. Example: action Deploy web with target web01 gives
            // Deploy web on web01; with no target and worker w1, Deploy web on w1.
            var actionFailedExecutionOutcome = GetActionFailedExecutionOutcome(plannedAction, executionOutcome.ExecutionError.GetKnownExecutionException(), DeploymentTargetOnBehalfOf?.Name, WorkerName);
            // Aggregating keeps the original error alongside the action-failed outcome.
            return await GetFinalResultAndSetState(actionExecutionProps, ExecutionOutcome.Aggregate(actionFailedExecutionOutcome, executionOutcome), executionCancellation);
        }

        /// <summary>
        /// Only complete outcomes trigger logging, task log finishing and event publishing; any
        /// other outcome is returned unchanged.
        /// </summary>
        async Task<ExecutionOutcome> GetFinalResultAndSetState(ActionExecutionProps actionExecutionProps, ExecutionOutcome executionOutcome, IExecutionCancellation executionCancellation, bool actionPassedRunConditionsCheck = true)
        {
            if (executionOutcome.IsComplete)
            {
                // StartTime is null only if completion is reached without StartInternal having
                // run; the activity then starts at the current instant.
                if (StartTime == null)
                {
                    actionExecutionProps.StepExecutionProps.Logger.ForContext<ActionExecution>()
                                        .Warning("MachineExecution Completed with no start time: {MachineExecutionId}", Id);
                }

                var plannedAction = actionExecutionProps.GetPlannedAction(PlannedActionId);
                // The using declaration ends the activity when this method returns, after the
                // event below is published.
                using var activity = ProcessExecutionActivitySource.StartExecutionActivity(
                    TraceParent,
                    SpanId,
                    "ActionExecution: " + plannedAction.ActionType,
                    StartTime ?? actionExecutionProps.StepExecutionProps.Clock.GetCurrentInstant()
                );

                // Finished before publishing, so the target log is closed whether or not an event
                // is sent.
                CompleteTaskLogForTarget(actionExecutionProps);

                    if (actionPassedRunConditionsCheck)
                    {
                        // The event carries whether the outcome has an error; the publish result
                        // is merged with the action's outcome.
                        var completedEventOutcome = await actionExecutionProps.StepExecutionProps.ActionExecutionCompletedEventPublishingStrategy
                            .Publish(actionExecutionProps.DeploymentPlan.Execution.Id,
                                actionExecutionProps.DeploymentPlan.Execution.ExecutionType,
                                actionExecutionProps.DeploymentPlan.ProjectId,
                                plannedAction.ActionId,
                                plannedAction.ActionType,
                                plannedAction.MachineId.ToMachineId(),
                                actionExecutionProps.RootTaskLog.CorrelationId.ToCorrelationId(),
                                executionOutcome.HasError,
                                executionCancellation);
                        return ExecutionOutcome.Aggregate(completedEventOutcome, executionOutcome);

                    }
            }

            // Non-complete outcomes and actions skipped by run conditions return here unchanged.
            return executionOutcome;
        }

        void CompleteTaskLogForTarget(ActionExecutionProps actionExecutionProps)
        {
            // The log is finished only when a correlation id exists and the step does not have a
            // single action for this target.
            if (TaskLogForActionAndTargetCorrelationId != null && !actionExecutionProps.PlannedStep.HasSingleActionForDeploymentTarget(DeploymentTargetToExecuteOn?.Id))
            {
                var taskLogForActionAndTarget = actionExecutionProps.TaskLogFactory.Create(TaskLogForActionAndTargetCorrelationId);
                actionExecutionProps.TaskLogFactory.Finish(taskLogForActionAndTarget);
            }
        }

        /// <summary>
        /// Returns whether the action should run, or an error. Example: a step with one action
        /// whose condition is not Success records step status as first action and returns that
        /// result directly.
        /// </summary>
        private static Result<bool> CheckActionRunCondition(
            BaseExecutionPlanner planner,
            PlannedStep step,
            ExecutionsDeploymentTarget? targetContext,
            PlannedAction action,
            ActionCommand actionCommand,
            ITaskLog taskLog,
            BaseTagTesterFactory tagTesterFactory)
        {
            var variables = actionCommand.GetTargetManifest(tagTesterFactory, taskLog, targetContext).GetVariables();
            // In this single-action case the action-level check is not made.
            if (step.Actions.Count == 1 && step.Actions.First().Condition != ExecutionActionCondition.Success)
                return planner.RecordStepStatusInManifestAndProceed(step, variables, true, taskLog);

            // Only the step's first action is recorded as first in the step status.
            var actionIsFirst = step.Actions.First().ActionId == action.ActionId;
            var stepResult = planner.RecordStepStatusInManifestAndProceed(step, variables, actionIsFirst, taskLog);
            if (stepResult.HasError) return stepResult;
            // A false step result on the first action skips it; for later actions false is passed
            // on to the action check instead.
            if (stepResult.Value is false && actionIsFirst) return Result<bool>.CreateSuccess(false); // skip this if step failed on first action
            return planner.RecordActionStatusInManifestAndProceed(action, variables, taskLog, stepResult.Value);
        }

        private static void LogCalvaDorInformation(ITaskLog targetLogContext)
        {
            targetLogContext.Verbose($"CalvaDor version: {OctopusApplication.InformationalVersion}");

            // Example: entries A and B give Environment Information, then A and B each on its own
            // line indented by two spaces.
            targetLogContext.Verbose("Environment Information:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", OctopusApplication.EnvironmentInformation));
        }
        
        /// <summary>
        /// Recreates the target task log from the stored correlation id; throws when
        /// GetTaskLogForAction never completed.
        /// </summary>
        ITaskLog GetTaskLogForActionAndTargetOrThrow(ActionExecutionProps actionExecutionProps)
        {
            if (TaskLogForActionAndTargetCorrelationId == null)
                throw new InvalidOperationException("This should not happen! TargetLogContextCorrelationId must not be null at this stage of the execution.");
            return actionExecutionProps.TaskLogFactory.Create(TaskLogForActionAndTargetCorrelationId);
        }

        private async Task<BaseDispatcherExecution> CreateActionDispatcherExecution(
            ActionExecutionProps actionExecutionProps,
            ActionCommand actionCommand,
            IExecutionCancellation executionCancellation)
        {
            // The old dispatcher comes from a factory supplied by the step props; the new one gets
            // a fresh id.
            return await ShouldExecuteActionWithOldActionDispatcher(actionExecutionProps, actionCommand, executionCancellation)
                ? actionExecutionProps.StepExecutionProps.OldActionDispatcherExecutionFactory()
                : new NewActionDispatcherExecution(new DispatcherExecutionId());
        }
        
        private static async Task<bool> ShouldExecuteActionWithOldActionDispatcher(ActionExecutionProps actionExecutionProps, ActionCommand actionCommand, IExecutionCancellation executionCancellation)
        {
            // A null handler from the resolver means the command has no step-execution handler,
            // which selects the old dispatcher.
            return await actionExecutionProps.StepExecutionProps.ProcessStepExecutionActionHandlerResolver
                       .Resolve(actionCommand, executionCancellation.OperationCancellationToken)
                   == null;
        }

        private string GetWorkerNameOrThrow()
        {
            // Null only if GetTaskLogForAction has not run or its resolver returned null.
            return WorkerName ?? throw new InvalidOperationException("This should not happen! WorkerName must not be null at this stage");
        }

        /// <summary>
        /// The planner is always told of the failure; logging the detail depends on the error type.
        /// </summary>
        private static void FailActionAndLogIfNotActivityFailed(BaseExecutionPlanner planner, PlannedAction action, KnownExecutionError knownExecutionError, ITaskLog targetLogContext)
        {
            planner.ActionFailed(action, knownExecutionError, targetLogContext);
            if (knownExecutionError.ErrorType !=
                KnownExecutionErrorType.ActivityFailed) // the tools should already log this detail to user so only logging adding Info
                targetLogContext.Verbose(knownExecutionError.PrettyPrint(knownExecutionError.ErrorType is not
                                             (KnownExecutionErrorType.ActionTimedOut or
                                             KnownExecutionErrorType.WorkFailedToStart)));
        }

        // this failed result is sent to the server to make decisions around if a step should be rolled back or not
        private static ExecutionOutcome GetActionFailedExecutionOutcome(PlannedAction action, Exception ex, string? deploymentTargetName, string? workerName) =>
            ExecutionOutcome.Failed(KnownExecutionError.Create(new ActionFailedException($"{action.Name} on {deploymentTargetName ?? workerName ?? ""}", ex)));
    }
}
