/*
 * Wraps an ActionExecutorExecution with an optional timeout that works through the message bus.
 * Start runs the inner execution and, when a timeout is set, adds to its outcome a delayed
 * VerifyExecutionCompletedWithinTimeoutCommand due after ExecutionTimeout. When that command comes
 * back to Handle carrying this execution's Id, HasTimedOut is set and a warning is logged. From
 * then on, each message passed to the inner execution gets a replacement cancellation instead of
 * the caller's. HasTimedOut is the state that Handle and GetExecutionCancellation share.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedActionTimeoutExecution : BaseActionTimeoutExecution
    {
        /// <summary>
        /// Sets HasTimedOut directly from the argument, with no inner executor execution passed to
        /// the base.
        /// </summary>
        protected EventBasedActionTimeoutExecution(ActionTimeoutExecutionId id, TimeSpan? executionTimeout, bool hasTimedOut) : base(id, executionTimeout)
        {
            HasTimedOut = hasTimedOut;
        }

        EventBasedActionTimeoutExecution(ActionTimeoutExecutionId id, TimeSpan? executionTimeout, bool hasTimedOut, ActionExecutorExecution actionExecutorExecution)
            : base(id, executionTimeout, actionExecutorExecution)
        {
            HasTimedOut = hasTimedOut;
        }

        /// <summary>
        /// A new execution always gets a fresh id and starts with HasTimedOut false.
        /// </summary>
        public static EventBasedActionTimeoutExecution Create(TimeSpan? executionTimeout, ActionExecutorExecution actionExecutorExecution)
        {
            return new EventBasedActionTimeoutExecution(new ActionTimeoutExecutionId(),
                executionTimeout,
                false,
                actionExecutorExecution);
        }

        public bool HasTimedOut { get; private set; }

        public override async Task<ExecutionOutcome> Start(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            var outcome = await ActionExecutorExecution.Start(newActionDispatcherExecutionProps, executionCancellation);

            // Without a timeout, no delayed command is scheduled and the inner outcome is returned
            // unchanged.
            if (!ExecutionTimeout.HasValue)
            {
                return outcome;
            }

            newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget.Verbose($"This step is configured to timeout in {ExecutionTimeout}");

            // The command carries this execution's Id, which Handle compares against, plus the
            // process, step, machine, planned action and on-behalf-of ids of the current dispatch.
            // It is delayed by ExecutionTimeout.Value.
            var delayedCommand = new DelayedCommand(new VerifyExecutionCompletedWithinTimeoutCommand(
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.ProcessExecutionId,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionId,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.MachineExecutionId,
                    Id,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.PlannedActionId,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTargetOnBehalfOfId),
                ExecutionTimeout.Value);

            return outcome.WithMessages(delayedCommand);
        }

        public override async Task<ExecutionOutcome> Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            // Any verify command stops here and is never forwarded to the inner execution. One
            // whose id belongs to another timeout execution just returns Executing.
            if (message is VerifyExecutionCompletedWithinTimeoutCommand verifyExecutionCompletedWithinTimeoutCommand)
            {
                if (verifyExecutionCompletedWithinTimeoutCommand.ActionTimeoutExecutionId == Id)
                {
                    HasTimedOut = true;

                    var actionCommand = newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand;
                    var taskLog = newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget;
                    // The plural "s" is dropped only when TotalMinutes equals exactly 1. For
                    // example, 1 gives "1 minute", 0.5 gives "0.5 minutes" and 90 gives "90
                    // minutes".
                    taskLog.Warn($"Execution timeout of {ExecutionTimeout!.Value.TotalMinutes} minute{(ExecutionTimeout.Value.TotalMinutes.CompareTo(1) == 0 ? "" : "s")} reached. Action {actionCommand.Action.Name} has been cancelled.");
                }

                // Reaching the timeout does not end the execution here. It only changes the
                // cancellation passed with later messages.
                return ExecutionOutcome.Executing();
            }

            return await ActionExecutorExecution.Handle(newActionDispatcherExecutionProps, message, GetExecutionCancellation(executionCancellation));
        }

        IExecutionCancellation GetExecutionCancellation(IExecutionCancellation executionCancellation)
        {
            // Until the timeout fires, the caller's cancellation goes through as is. After that, a
            // new ResilientExecutionCancellation is built with a true flag and the caller's
            // operation token.
            if (!HasTimedOut) return executionCancellation;

            var resilientExecutionCancellation = new ResilientExecutionCancellation(true, executionCancellation.OperationCancellationToken);
            return resilientExecutionCancellation;
        }
    }
}
