/*
 * Base for step executions that run in parallel. Start stamps the start time and calls StartStep,
 * Handle calls HandleStep, and both pass the result through a shared completion check. That check
 * ignores unfinished outcomes; for a finished one it records a tracing span back to the start time
 * and then either reports the failure to the deployment planner or marks the step completed.
 * ShouldHandleMessage routes incoming messages by step execution id.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model;

public abstract class StepExecutionBase : IOctoParallelExecution<StepExecutionProps>
{
    protected StepExecutionBase(StepExecutionId id,
        PlannedStep plannedStep,
        CorrelationId logCorrelationId,
        TraceParent traceParent,
        ActivitySpanId spanId)
    {
        Id = id;
        PlannedStep = plannedStep;
        LogCorrelationId = logCorrelationId;
        TraceParent = traceParent;
        SpanId = spanId;
    }

    public StepExecutionId Id { get; private set; }
    public ProcessExecutionId? ProcessExecutionIdNavigation { get; set; }

    public PlannedStep PlannedStep { get; private set; }
    [Obsolete("We should be getting this from the props")]
    public CorrelationId LogCorrelationId { get; private set; }
    public KnownExecutionError? Error { get; protected set; }
    public TraceParent TraceParent { get; private set; }
    public ActivitySpanId SpanId { get; private set; }
    public Instant? StartTime { get; private set; }
    
    /// <summary>
    /// The parallel-execution id is the raw string value of the step execution id.
    /// </summary>
    public string OctoParallelExecutionId => Id.Value;
    
    /// <summary>
    /// Correlates parallel work through the step's log correlation id.
    /// </summary>
    public CorrelationId OctoParallelCorrelationId => LogCorrelationId;

    public async Task<ExecutionOutcome> Start(StepExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // StartTime is only ever set here and must be set before StartStep, so a step that
        // finishes within this call already has a span start.
        StartTime = props.Clock.GetCurrentInstant();
        var outcome = await StartStep(props, executionCancellation);
        return await CheckOutputForCompletionOrError(props, outcome, executionCancellation);
    }

    public async Task<ExecutionOutcome> Handle(StepExecutionProps props,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        var outcome = await HandleStep(props, message, executionCancellation);
        return await CheckOutputForCompletionOrError(props, outcome, executionCancellation);
    }

    async Task<ExecutionOutcome> CheckOutputForCompletionOrError(StepExecutionProps props,
        ExecutionOutcome outcome,
        IExecutionCancellation executionCancellation)
    {
        // Statuses other than Complete pass through unchanged, with no span, log or planner call.
        if (outcome.Status != ExecutionStatus.Complete)
        {
            return outcome;
        }

        // This happens when Handle completes a step on an instance where Start never ran; the
        // current instant is then used as the span start.
        if (StartTime == null)
        {
            props.Logger.ForContext<StepExecutionBase>().Warning("Step Completed with no start time: {PlannedStep}", PlannedStep.StepId);
        }

        // The span is opened after the fact with an explicit start time, and the using ends it
        // when the method returns; it may be null, hence the ?. calls.
        using var activity =
            ProcessExecutionActivitySource.StartExecutionActivity(TraceParent,
                SpanId,
                $"StepExecution: {StepType}",
                StartTime ?? props.Clock.GetCurrentInstant());

        activity?.SetTag("step.type", StepType);
        activity?.SetTag("step.name", PlannedStep.Name);

        if (outcome.HasError)
        {
            activity?.SetStatus(ActivityStatusCode.Error, outcome.ExecutionError!.Message);
            props.Logger.ForContext<StepExecutionBase>().Information("Step Failed: {PlannedStep} - With Failure: {StepFailure}",
                PlannedStep.StepId,
                outcome.ExecutionError.Message);
            // The planner returns null when it accepted the failure and an error when it could not
            // fail the step.
            var failureOutcome = await props.DeploymentPlanner.StepFailed(PlannedStep,
                outcome.ExecutionError!,
                !props.ProcessExecutionPauser.IsPaused, // If the task is cancelled, we don't want to complete the step on that error, but rather wait for the deployment to update after the cancellation has completed
                props.TaskLogFactory.GetTaskLog(PlannedStep),
                executionCancellation);
            if (failureOutcome != null)
            {
                activity?.AddTag("step.fail.error", failureOutcome.Message);
                props.Logger.ForContext<StepExecutionBase>().Information("Could not fail step: {Error}", failureOutcome.Message);
                // The step's failure turns into a Failed outcome carrying the planner's error, and
                // the step's own messages are kept.
                return ExecutionOutcome.Failed(failureOutcome).WithMessagesFrom(outcome);
            }

            // Once the planner has accepted the failure, the execution itself is Complete with no
            // error, and the step's messages still go out.
            return ExecutionOutcome.Complete().WithMessagesFrom(outcome);
        }

        // On success the planner is told and the original outcome is returned as it is.
        props.DeploymentPlanner.StepCompleted(PlannedStep);

        return outcome;
    }

    public abstract Task<ExecutionOutcome> StartStep(StepExecutionProps props, IExecutionCancellation executionCancellation);

    public abstract Task<ExecutionOutcome> HandleStep(StepExecutionProps props,
        IMessage message,
        IExecutionCancellation executionCancellation);

    public abstract string StepType { get; }

    public bool ShouldHandleMessage(IMessage message)
    {
        // A message without a step execution id is accepted by every step if it is a broadcast;
        // otherwise it throws.
        if (message is not IHaveStepExecutionId stepIdMessage)
        {
            if (message.IsExecutionsBroadcastMessage())
            {
                return true;
            }

            throw new InvalidOperationException($"This should not happen! {message.GetType().Name} must implement IHaveStepExecutionId.");
        }

        // Static Equals compares the ids by value, so each message goes only to the step it names.
        return Equals(Id, stepIdMessage.StepExecutionId);
    }
}
