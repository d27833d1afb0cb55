/*
 * Runs an interruption as two child executions, one that creates it and one that waits for its
 * answer, and then turns the submitted answer into a Result and an outcome. Start and Handle
 * follow the same path: the creation child runs first, then the wait child, then both outcomes are
 * aggregated and passed to ProgressTaskState. The wait child's props are built after the creation
 * child has run, because they read its CreatedInterruptionId and ShouldWait. Swapping the two
 * awaits would hand the wait child values from before creation ran. The ExternalInterruptionId is
 * shared by both children's props, so both refer to the same interruption.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    /// <summary>
    ///     Execution that manages the life-cycle of an Interruption - creating, waiting & processing the outcome of an
    ///     interruption.
    ///     This was originally named after the "GuidanceInterruption" but supports all kinds of interruptions.
    /// </summary>
    public class GuidanceInterruptionExecution : BaseGuidanceInterruptionExecution
    {
        private GuidanceInterruptionExecution(
            InterruptionExecutionId id,
            ExternalInterruptionId externalInterruptionId) : base(id, externalInterruptionId)
        {
        }

        private GuidanceInterruptionExecution(
            InterruptionExecutionId id,
            ExternalInterruptionId externalInterruptionId,
            BaseGuidanceInterruptionCreationExecution interruptionCreationExecution,
            BaseWaitForGuidanceInterruptionExecution waitForInterruptionExecution,
            KnownExecutionError knownExecutionError)
            : base(id,
                externalInterruptionId,
                interruptionCreationExecution,
                waitForInterruptionExecution,
                knownExecutionError)
        {
        }

        /// <summary>
        /// Each call makes a fresh InterruptionExecutionId and an ExternalInterruptionId from a new
        /// GUID string, so two executions built here never share an external id. The children and
        /// the error are used as passed in.
        /// </summary>
        public static GuidanceInterruptionExecution Create(
            BaseGuidanceInterruptionCreationExecution interruptionCreationExecution,
            BaseWaitForGuidanceInterruptionExecution waitForInterruptionExecution,
            KnownExecutionError knownExecutionError)
        {
            return new GuidanceInterruptionExecution(new InterruptionExecutionId(),
                new ExternalInterruptionId(Guid.NewGuid().ToString()),
                interruptionCreationExecution,
                waitForInterruptionExecution,
                knownExecutionError);
        }

        public override async Task<ExecutionOutcome> Start(
            GuidanceInterruptionExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            // The creation child gets the parent props plus ExternalInterruptionId, which ties the
            // interruption it creates to this execution.
            var interruptionCreationOutcome = await InterruptionCreationExecution.Start(
                GetInterruptionCreationProps(props),
                executionCancellation);

            // These props are built only after the creation await returns, so
            // CreatedInterruptionId and ShouldWait reflect this pass.
            var waitForInterruptionOutcome =
                await WaitForInterruptionExecution.Start(GetWaitForInterruptionExecutionProps(props), executionCancellation);

            // Both child outcomes are combined first, so a failure in either child is seen by
            // ProgressTaskState as a failure of the whole execution.
            var outcomeAggregate = ExecutionOutcome.Aggregate(interruptionCreationOutcome, waitForInterruptionOutcome);

            return ProgressTaskState(outcomeAggregate, props);
        }
        
        private GuidanceInterruptionCreationExecutionProps GetInterruptionCreationProps(GuidanceInterruptionExecutionProps props)
        {
            return new GuidanceInterruptionCreationExecutionProps(props, ExternalInterruptionId);
        }

        private GuidanceWaitForInterruptionExecutionProps GetWaitForInterruptionExecutionProps(GuidanceInterruptionExecutionProps props)
        {
            return new GuidanceWaitForInterruptionExecutionProps(props,
                ExternalInterruptionId,
                InterruptionCreationExecution.CreatedInterruptionId,
                InterruptionCreationExecution.ShouldWait);
        }

        /// <summary>
        /// The same message is offered to both children in turn, creation first and then waiting,
        /// and each child decides whether it applies. The wait props are again built after the
        /// creation child has handled the message.
        /// </summary>
        public override async Task<ExecutionOutcome> Handle(GuidanceInterruptionExecutionProps props,
            IMessage message,
            IExecutionCancellation executionCancellation)
        {
            var interruptionCreationOutcome = await InterruptionCreationExecution.Handle(GetInterruptionCreationProps(props),
                message,
                executionCancellation);

            var waitForInterruptionOutcome =
                await WaitForInterruptionExecution.Handle(GetWaitForInterruptionExecutionProps(props),
                    message,
                    executionCancellation);

            var outcomeAggregate = ExecutionOutcome.Aggregate(interruptionCreationOutcome, waitForInterruptionOutcome);

            return ProgressTaskState(outcomeAggregate, props);
        }
        
        /// <summary>
        /// Gatekeeper for Result. A failed aggregate is returned as is, and Result is left
        /// untouched so the existing task state is not overwritten.
        /// </summary>
        private ExecutionOutcome ProgressTaskState(ExecutionOutcome executionOutcome,
            GuidanceInterruptionExecutionProps props)
        {
            if (executionOutcome.HasFailed)
            {
                // When there is a failure (due to an error or interruption being cancelled), skip advancing the task state since we
                // don't want to overwrite it.
                return executionOutcome;
            }

            return ProgressTaskStateFollowingSuccessfulOutcome(executionOutcome, props);
        }

        /// <summary>
        /// Guidance is only acted on once both children report IsCompleted. Until then the
        /// successful outcome is returned unchanged and Result keeps its previous value.
        /// </summary>
        private ExecutionOutcome ProgressTaskStateFollowingSuccessfulOutcome(
            ExecutionOutcome executionOutcome,
            GuidanceInterruptionExecutionProps props)
        {
            // Once guidance is submitted we start processing it
            if (InterruptionCreationExecution.IsCompleted && WaitForInterruptionExecution.IsCompleted)
            {
                // A completed wait with no Outcome cannot be mapped to a Result, so it is reported
                // as a general error instead of being treated as success.
                if (WaitForInterruptionExecution.Outcome == null)
                {
                    return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError("Interruption was submitted, but Outcome is null"));
                }

                var gProcessGuidanceOutcome = ProcessGuidanceOutcome(executionOutcome,
                    WaitForInterruptionExecution.Outcome.Value,
                    props);

                // Aggregating keeps the children's outcome while letting a Fail produced by the
                // guidance turn the whole result into a failure.
                return ExecutionOutcome.Aggregate(executionOutcome, gProcessGuidanceOutcome);
            }

            return executionOutcome;
        }

        /// <summary>
        /// Maps the submitted guidance to a Result. Exclude and Proceed become RetryInterruption
        /// when the action is required to run, and Complete otherwise. Fail becomes Complete plus a
        /// failed outcome. Retry becomes RetryExecution. Any other value leaves Result unchanged.
        /// The incoming outcome is returned for every case except Fail.
        /// </summary>
        private ExecutionOutcome ProcessGuidanceOutcome(
            ExecutionOutcome executionOutcome,
            ExecutionsGuidanceOutcome guidanceOutcome,
            GuidanceInterruptionExecutionProps props)
        {
            var taskLog = props.TaskLog;

            if (guidanceOutcome == ExecutionsGuidanceOutcome.ExcludeMachineFromRunningTheStep)
            {
                if (props.ActionIsRequiredToRun)
                {
                    // Returning here skips CallbackOnExcludeGuidance, so a required action never
                    // has the machine excluded and the interruption is raised again.
                    Result = GuidanceInterruptionExecutionResult.RetryInterruption;
                    taskLog.Warn("An interruption was submitted to exclude a machine however this is a required action that must be run on all machines.");
                    return executionOutcome;
                }

                Result = GuidanceInterruptionExecutionResult.Complete;
                // The callback is optional. It runs only when exclusion is accepted.
                props.CallbackOnExcludeGuidance?.Invoke();
            }
            else if (guidanceOutcome == ExecutionsGuidanceOutcome.Fail)
            {
                Result = GuidanceInterruptionExecutionResult.Complete;
                // Result is Complete because the interruption is finished, but the outcome fails
                // with a forced guided failure error wrapping ExecutionError.
                return ExecutionOutcome.Failed(KnownExecutionError.CreateForcedGuidedFailureError(ExecutionError));
            }
            else if (guidanceOutcome == ExecutionsGuidanceOutcome.Proceed)
                // Forced Success Guidance Response
            {
                if (props.ActionIsRequiredToRun)
                {
                    Result = GuidanceInterruptionExecutionResult.RetryInterruption;
                    taskLog.Warn("An interruption was submitted to ignore this action however it is a required action that cannot be ignored.");
                }
                else
                {
                    Result = GuidanceInterruptionExecutionResult.Complete;
                }
            }
            else if (guidanceOutcome == ExecutionsGuidanceOutcome.Retry)
            {
                // Retry sets only Result, so the outcome passed in is returned unchanged.
                Result = GuidanceInterruptionExecutionResult.RetryExecution;
            }

            return executionOutcome;
        }
    }
}
