/*
 * Runs one action with automatic retries. Each attempt asks the timeout factory for a timeout
 * execution and starts it; a failed outcome is retried up to MaximumRetries times unless its error
 * type is ActionProcessIncompleteExecutionError. The first retry runs at once, and later ones wait
 * MinimumBackOffInSeconds through a delay execution that HandleInternal resumes when messages
 * arrive. Incoming messages go to the pending delay if there is one, otherwise to the current
 * timeout execution. A completed outcome reached after at least one retry stores the retry count
 * as an output variable.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ActionRetryExecution : CompletableGenericExecution<NewActionDispatcherExecutionProps>
    {
        /// <summary>
        /// Private constructors leave Create as the way in, which reads the retry settings from
        /// variables.
        /// </summary>
        ActionRetryExecution(
            ActionRetryExecutionId id,
            int maximumRetries,
            int minimumBackOffInSeconds,
            TimeSpan? executionTimeout
        )
        {
            Id = id;
            MaximumRetries = maximumRetries;
            MinimumBackOffInSeconds = minimumBackOffInSeconds;
            ExecutionTimeout = executionTimeout;
        }

        ActionRetryExecution(
            ActionRetryExecutionId id,
            int maximumRetries,
            int minimumBackOffInSeconds,
            ActionExecutorExecution.Specification actionExecutorExecutionSpecification,
            TimeSpan? executionTimeout
        ) : this(id, maximumRetries, minimumBackOffInSeconds, executionTimeout)
        {
            ActionExecutorExecutionSpecification = actionExecutorExecutionSpecification;
        }

        public static ActionRetryExecution Create(PlannedAction action, IActionAndTargetScopedVariables variablesSnapshot, ActionExecutorExecution.Specification actionExecutorExecutionSpecification, TimeSpan? executionTimeout)
        {
            // Both variable names are indexed by the action's name so each action reads its own
            // retry settings.
            var maximumCountVariable = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.AutoRetry.MaximumCount, action.Name);
            var minimumBackoffInSecondsVariable = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.AutoRetry.MinimumBackoff, action.Name);

            // A missing or non-integer count gives 0 retries, so the first failure is final; a
            // missing or non-integer backoff gives 15 seconds.
            var maximumCount = int.TryParse(variablesSnapshot.Get(maximumCountVariable), out var maximumCountParserResult) ? maximumCountParserResult : 0;
            var minimumBackoffInSeconds = int.TryParse(variablesSnapshot.Get(minimumBackoffInSecondsVariable), out var minimumBackoffInSecondsParserResult) ? minimumBackoffInSecondsParserResult : 15;

            return new ActionRetryExecution(new ActionRetryExecutionId(), maximumCount, minimumBackoffInSeconds, actionExecutorExecutionSpecification, executionTimeout);
        }

        public ActionRetryExecutionId Id { get; private set; }
        public int MaximumRetries { get; private set; }
        public int MinimumBackOffInSeconds { get; private set; }

        public BaseActionTimeoutExecution? ActionTimeoutExecution { get; private set; }

        public BaseDelayExecution? DelayExecution { get; private set; }
        public ActionExecutorExecution.Specification ActionExecutorExecutionSpecification { get; private set; }
        public TimeSpan? ExecutionTimeout { get; private set; }

        /// <summary>
        /// Counts retries made so far; Retry increments it before comparing against MaximumRetries.
        /// </summary>
        public int RetryAttempts { get; private set; }

        public byte[]? DataVersion { get; private set; }

        protected override async Task<ExecutionOutcome> StartInternal(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            IExecutionCancellation executionCancellation)
        {
            return await AttemptExecution(newActionDispatcherExecutionProps, executionCancellation);
        }

        /// <summary>
        /// The interval is fixed at MinimumBackOffInSeconds and does not grow with attempts; for
        /// example 15 gives 15 seconds before every retry after the first.
        /// </summary>
        TimeSpan RetryInterval => TimeSpan.FromSeconds(MinimumBackOffInSeconds);

        protected override async Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            // A pending delay means the execution is between attempts, so the message goes to the
            // delay; once it completes the delay is dropped and the next attempt starts.
            if (DelayExecution != null)
            {
                var outcome = await DelayExecution.Handle(CreateDelayExecutionProps(RetryInterval, newActionDispatcherExecutionProps), message, executionCancellation);
                if (outcome.Status != ExecutionStatus.Complete)
                {
                    return outcome;
                }

                DelayExecution = null;
                return await AttemptExecution(newActionDispatcherExecutionProps, executionCancellation);
            }

            // Without a pending delay the message belongs to the running attempt, which relies on
            // an earlier AttemptExecution having set ActionTimeoutExecution.
            var executionOutcome = await ActionTimeoutExecution!.Handle(
                newActionDispatcherExecutionProps,
                message,
                executionCancellation);

            return await ProcessInnerExecutionOutcome(
                newActionDispatcherExecutionProps,
                executionOutcome,
                executionCancellation);
        }

        public async Task<ExecutionOutcome> AttemptExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            // Checked before every attempt, including those that follow a delay, so a cancelled
            // execution ends without starting another.
            if (executionCancellation.IsExecutionCancelling())
            {
                return GetFinalResultAndSetState(newActionDispatcherExecutionProps, ExecutionOutcome.ExecutionCancelled());
            }

            // Only attempts after the first are logged with their number.
            if (RetryAttempts > 0)
                newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget.Info($"Retry (attempt {RetryAttempts})");

            var actionTimeoutExecutionResult =
                await newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.ActionTimeoutExecutionFactory.Create(newActionDispatcherExecutionProps, ActionExecutorExecutionSpecification, ExecutionTimeout, executionCancellation);

            // A factory error returns a failed outcome directly, bypassing
            // ProcessInnerExecutionOutcome, so it is not retried.
            if (actionTimeoutExecutionResult.HasError)
            {
                return ExecutionOutcome.Failed(actionTimeoutExecutionResult.Error);
            }

            // Kept so that later messages reaching HandleInternal are handled by this attempt.
            ActionTimeoutExecution = actionTimeoutExecutionResult.Value;

            var executionOutcome = await ActionTimeoutExecution.Start(newActionDispatcherExecutionProps, executionCancellation);
            return await ProcessInnerExecutionOutcome(newActionDispatcherExecutionProps, executionOutcome, executionCancellation);
        }

        async Task<ExecutionOutcome> ProcessInnerExecutionOutcome(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, ExecutionOutcome executionOutcome,
            IExecutionCancellation executionCancellation)
        {
            // Outcomes that have not failed, including ones still executing, and failures of the
            // non-retryable type go straight to the final result.
            if (!executionOutcome.HasFailed || TypeOfErrorMeansWeShouldNotRetry(executionOutcome.ExecutionError!))
                return GetFinalResultAndSetState(newActionDispatcherExecutionProps, executionOutcome);

            return await Retry(newActionDispatcherExecutionProps, executionOutcome, executionOutcome.ExecutionError!, executionCancellation);
        }

        async Task<ExecutionOutcome> Retry(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, ExecutionOutcome executionOutcome, KnownExecutionError executionError, IExecutionCancellation executionCancellation)
        {
            // Incrementing first bounds total runs at MaximumRetries + 1: with MaximumRetries 2,
            // the first and second failures retry, and the third makes RetryAttempts 3, which
            // exceeds 2 and returns that failure.
            RetryAttempts++;

            if (RetryAttempts > MaximumRetries)
                return GetFinalResultAndSetState(newActionDispatcherExecutionProps, executionOutcome);

            var taskLog = newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget;
            taskLog.Info(executionError.PrettyPrint());

            // The first retry runs immediately; from the second on, the attempt waits for
            // RetryInterval.
            var attemptExecutionResult = RetryAttempts > 1
                ? await WaitBeforeRetrying(newActionDispatcherExecutionProps, executionCancellation, taskLog)
                : await AttemptExecution(newActionDispatcherExecutionProps, executionCancellation);

            return ExecutionOutcome.Aggregate(
                attemptExecutionResult,
                executionOutcome.ClearError() //Don't want to fail the step just because we retried.
            );
        }

        async Task<ExecutionOutcome> WaitBeforeRetrying(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation,
            ITaskLog taskLog)
        {
            // Logs the wait length and a Wait-category entry holding the resume time in UTC
            // round-trip format; at 10:00:00Z with 15 seconds it records 10:00:15.
            taskLog.Info($"Wait for {RetryInterval.TotalSeconds} seconds");
            taskLog.Write(LogCategory.Wait, newActionDispatcherExecutionProps.DispatcherExecutionProps.Clock.GetCurrentInstant().InUtc().ToDateTimeOffset().Add(RetryInterval).ToString("O", CultureInfo.InvariantCulture));
            // Stored before starting so that HandleInternal can route messages to the delay while
            // it is in progress.
            DelayExecution = newActionDispatcherExecutionProps.DispatcherExecutionProps.DelayExecutionFactory.Create();
            var outcome = await DelayExecution.Start(CreateDelayExecutionProps(RetryInterval, newActionDispatcherExecutionProps), executionCancellation);
            // An in-progress delay is resumed by later messages through HandleInternal; any other
            // status clears the delay and moves straight on to the next attempt.
            if (outcome.Status == ExecutionStatus.Executing)
            {
                return outcome;
            }

            DelayExecution = null;
            return await AttemptExecution(newActionDispatcherExecutionProps, executionCancellation);
        }

        ExecutionOutcome GetFinalResultAndSetState(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, ExecutionOutcome executionOutcome)
        {
            // The retry count is written as an output variable only when a completed outcome
            // followed at least one retry; if storing it returns an exception, the outcome becomes
            // a failure.
            if (executionOutcome.IsComplete && RetryAttempts > 0)
            {
                var exception = newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand.StoreOutputVariables(
                    new[]
                    {
                        new OutputVariable(SpecialVariables.Action.AutoRetry.CurrentCount, RetryAttempts.ToString(), false)
                    }, newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.TagTesterFactory, newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget, newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget);
                if (exception != null)
                    return ExecutionOutcome.Failed(KnownExecutionError.Create(exception));
            }

            return executionOutcome;
        }

        /// <summary>
        /// The delay is keyed to the dispatcher's step and machine execution ids along with the
        /// retry interval.
        /// </summary>
        static DelayExecutionProps CreateDelayExecutionProps(TimeSpan retryInterval, NewActionDispatcherExecutionProps newActionDispatcherExecutionProps)
        {
            return new DelayExecutionProps(
                retryInterval,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionId,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.MachineExecutionId);
        }

        /// <summary>
        /// Only this one error type blocks retrying; every other failure type is retried while
        /// attempts remain.
        /// </summary>
        static bool TypeOfErrorMeansWeShouldNotRetry(KnownExecutionError executionError)
        {
            return executionError.ErrorType == KnownExecutionErrorType.ActionProcessIncompleteExecutionError;
        }
    }
}
