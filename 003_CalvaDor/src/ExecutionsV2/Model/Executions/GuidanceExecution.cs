/*
 * Wraps an inner execution with guided-failure handling. While the inner execution is running,
 * messages and outcomes pass through it. When it completes with an error and guidance is enabled,
 * an interruption execution is created from that error and takes over. The interruption's result
 * then decides whether to rerun the inner execution from Start, build a fresh interruption, or
 * return the interruption's outcome. Handle uses the inner execution's IsCompleted flag to route
 * each message, and RetryCount persists across retries and feeds the interruption props.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class GuidanceExecution<TProps, TExecution> : IGenericExecution<TProps>
        where TProps : IGuidanceExecutionProps
        where TExecution : ICompletableGenericExecution<TProps>
    {
        /// <summary>
        /// Leaves Execution at its default value and RetryCount at zero. The derived classes reach
        /// this through private constructors, and GuidanceForActionResumptionExecution through a
        /// public one.
        /// </summary>
        protected GuidanceExecution(GuidanceExecutionId id)
        {
            Id = id;
            Execution = default!;
        }

        protected GuidanceExecution(GuidanceExecutionId id, TExecution execution)
        {
            Id = id;
            Execution = execution;
            RetryCount = 0;
        }

        public GuidanceExecutionId Id { get; private set; }
        public TExecution Execution { get; private set; }
        public BaseGuidanceInterruptionExecution? InterruptionExecution { get; private set; }
        public int RetryCount { get; private set; }

        public byte[]? DataVersion { get; private set; }

        public async Task<ExecutionOutcome> Start(TProps props,
            IExecutionCancellation executionCancellation)
        {
            // Used for the first run and again for each retry, so every retry restarts the inner
            // execution rather than resuming it.
            var result = await Execution.Start(props, executionCancellation);

            return await ProcessInnerExecutionOutcome(props, result, executionCancellation);
        }

        public async Task<ExecutionOutcome> Handle(TProps props, IMessage message,
            IExecutionCancellation executionCancellation)
        {
            // Once the inner execution has completed, later messages go to the interruption, which
            // is why it must already exist by then.
            if (!Execution.IsCompleted)
            {
                var result = await Execution.Handle(props, message, executionCancellation);

                return await ProcessInnerExecutionOutcome(props, result, executionCancellation);
            }

            // Throws InvalidOperationException if no interruption was ever created.
            var interruptionExecution = GetInterruptionExecutionOrThrow();

            var interruptionExecutionProps = GetInterruptionExecutionProps(
                props,
                props.TaskLogFactory.Create(props.TaskLogForActionAndTargetCorrelationId));

            var interruptionResult = await interruptionExecution.Handle(
                interruptionExecutionProps,
                message,
                executionCancellation);

            return await ProcessInterruptionExecutionOutcome(props, interruptionResult, executionCancellation);
        }

        private async Task<ExecutionOutcome> ProcessInnerExecutionOutcome(
            TProps props,
            ExecutionOutcome executionOutcome,
            IExecutionCancellation executionCancellation)
        {
            // Passes the outcome through untouched when the inner execution is still running,
            // finished without error, or guidance is switched off.
            if (executionOutcome.Status == ExecutionStatus.Executing || !executionOutcome.HasError ||
                !props.GuidanceIsEnabled)
            {
                return executionOutcome;
            }

            // Cancellation is checked before guidance, so a cancelled run is not offered for
            // intervention.
            if (executionCancellation.IsExecutionCancelling(executionOutcome, out var executionOutcomeResult))
            {
                return executionOutcomeResult;
            }

            // Errors already produced by guidance or a skip are not interrupted again. The wrapped
            // inner error is used when present, and the inner execution's messages are kept.
            if (executionOutcome.ExecutionError.ErrorType is KnownExecutionErrorType.Guidance or KnownExecutionErrorType.Skip)
            {
                return ExecutionOutcome.Failed(executionOutcome.ExecutionError.InnerError ?? executionOutcome.ExecutionError)
                    .WithMessagesFrom(executionOutcome);
            }

            var taskLog =
                props.TaskLogFactory.Create(props.TaskLogForActionAndTargetCorrelationId);

            // The error is logged before the interruption starts, so the task log shows what is
            // being handled.
            taskLog.Error(executionOutcome.ExecutionError.PrettyPrint());

            InterruptionExecution = await props.GuidanceInterruptionExecutionFactory.Invoke(
                executionOutcome.ExecutionError,
                executionCancellation.OperationCancellationToken);

            var interruptionExecutionProps = GetInterruptionExecutionProps(
                props,
                taskLog);

            var interruptionResult = await InterruptionExecution.Start(interruptionExecutionProps, executionCancellation);

            // The inner execution's messages are appended so they are still sent even though the
            // interruption's outcome is what gets returned.
            return await ProcessInterruptionExecutionOutcome(props, interruptionResult.WithMessagesFrom(executionOutcome),
                executionCancellation);
        }

        private async Task<ExecutionOutcome> ProcessInterruptionExecutionOutcome(
            TProps props,
            ExecutionOutcome interruptionOutcome,
            IExecutionCancellation executionCancellation)
        {
            // A still-running or failed interruption is returned as it is; only a completed,
            // error-free interruption has a Result to act on.
            if (interruptionOutcome.Status == ExecutionStatus.Executing || interruptionOutcome.HasError)
            {
                return interruptionOutcome;
            }

            var taskLog = props.TaskLogFactory.Create(props.TaskLogForActionAndTargetCorrelationId);

            var interruptionExecution = GetInterruptionExecutionOrThrow();

            if (interruptionExecution.Result == GuidanceInterruptionExecutionResult.RetryExecution)
            {
                // Incremented before the restart, so any interruption props built during the rerun
                // already see the new count. For example, the tenth retry sets it to 10, which
                // turns the last props flag true.
                RetryCount++;
                taskLog.Info($"Retry attempt #{RetryCount:n0} of {10:n0}");
                return await Start(props, executionCancellation);
            }

            if (interruptionExecution.Result == GuidanceInterruptionExecutionResult.RetryInterruption)
            {
                // A chained invocation may fail, requiring the user to interact once again.
                InterruptionExecution =
                    await props.GuidanceInterruptionExecutionFactory.Invoke(interruptionExecution.ExecutionError,
                        executionCancellation.OperationCancellationToken);

                var newProps = GetInterruptionExecutionProps(props, taskLog);

                var interruptionOutcome2 = await InterruptionExecution.Start(newProps, executionCancellation);

                return await ProcessInterruptionExecutionOutcome(props,
                    interruptionOutcome2,
                    executionCancellation);
            }

            // Any other Result returns the completed interruption outcome, ending guidance for
            // this error.
            return interruptionOutcome;
        }

        private BaseGuidanceInterruptionExecution GetInterruptionExecutionOrThrow()
        {
            return InterruptionExecution ?? throw new InvalidOperationException(
                "This should not happen! Interruption execution must exist at this tage of the execution.");
        }

        private GuidanceInterruptionExecutionProps GetInterruptionExecutionProps(TProps props,
            Extensibility.HostServices.Diagnostics.ITaskLog taskLog) =>
            new(
                props.ServerTaskId,
                props.SpaceId,
                props.RelatedDocumentIds,
                props.ActionName,
                props.ActionIsRequiredToRun,
                props.CallbackOnExcludeGuidance,
                taskLog,
                RetryCount == 10);
    }

    public class GuidanceForActionDispatcherExecution : GuidanceExecution<DispatcherExecutionProps,
        BaseDispatcherExecution>
    {
        private GuidanceForActionDispatcherExecution(GuidanceExecutionId id) : base(id)
        {
        }

        public GuidanceForActionDispatcherExecution(GuidanceExecutionId id,
            BaseDispatcherExecution dispatcherExecution) : base(id,
            dispatcherExecution)
        {
        }
    }

    public class GuidanceForOldActionDispatcherExecution : GuidanceExecution<DispatcherExecutionProps,
        ServerActionHandlerExecution>
    {
        private GuidanceForOldActionDispatcherExecution(GuidanceExecutionId id) : base(id)
        {
        }

        public GuidanceForOldActionDispatcherExecution(GuidanceExecutionId id,
            ServerActionHandlerExecution serverActionHandlerExecution) : base(id, serverActionHandlerExecution)
        {
        }
    }

    public class GuidanceForNewActionDispatcherExecution : GuidanceExecution<NewActionDispatcherExecutionProps,
        ActionRetryExecution>
    {
        private GuidanceForNewActionDispatcherExecution(GuidanceExecutionId id) : base(id)
        {
        }

        public GuidanceForNewActionDispatcherExecution(GuidanceExecutionId id,
            ActionRetryExecution actionRetryExecution) : base(id, actionRetryExecution)
        {
        }
    }

    /// <summary>
    /// Also carries the id of the transient error detection execution alongside its own guidance
    /// id, set by both constructors.
    /// </summary>
    public class GuidanceForActionResumptionExecution : GuidanceExecution<ActionResumptionExecutionProps,
        ActionResumptionExecution>
    {
        public GuidanceForActionResumptionExecution(GuidanceExecutionId id,
            TransientErrorDetectionExecutionId transientErrorDetectionExecutionId) : base(id)
        {
            TransientErrorDetectionExecutionId = transientErrorDetectionExecutionId;
        }

        public GuidanceForActionResumptionExecution(GuidanceExecutionId id,
            TransientErrorDetectionExecutionId transientErrorDetectionExecutionId,
            ActionResumptionExecution execution) : base(id,
            execution)
        {
            TransientErrorDetectionExecutionId = transientErrorDetectionExecutionId;
        }

        public TransientErrorDetectionExecutionId TransientErrorDetectionExecutionId { get; private set; }
    }
}
