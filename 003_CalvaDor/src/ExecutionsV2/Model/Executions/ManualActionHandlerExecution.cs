/*
 * Runs a manual intervention as two sub-executions in sequence, one that creates an interruption
 * and one that waits for it. StartInternal starts the creation, and ProgressTaskState then starts
 * the wait as soon as creation has completed without failure, merging both outcomes.
 * HandleInternal sends each message to the creation while it is unfinished, and to the waiting
 * execution afterwards.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ManualActionHandlerExecution : ServerActionHandlerExecution
    {
        public BaseInterruptionCreationExecution InterruptionCreationExecution { get; private set; }
        public BaseWaitForInterruptionExecution WaitForInterruptionExecution { get; private set; }

        protected ManualActionHandlerExecution()
        {
        }

        public ManualActionHandlerExecution(
            Guid id,
            BaseInterruptionCreationExecution interruptionCreationExecution,
            BaseWaitForInterruptionExecution waitForInterruptionExecution)
        {
            Id = id;
            InterruptionCreationExecution = interruptionCreationExecution;
            WaitForInterruptionExecution = waitForInterruptionExecution;
        }

        public static ManualActionHandlerExecution Create(
            BaseInterruptionCreationExecution interruptionCreationExecution,
            BaseWaitForInterruptionExecution waitForInterruptionExecution)
        {
            // Each new execution gets a random Guid as its id.
            return new ManualActionHandlerExecution(Guid.NewGuid(), interruptionCreationExecution, waitForInterruptionExecution);
        }

        protected override async Task<ExecutionOutcome> StartInternal(
            DispatcherExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            var outcome = await InterruptionCreationExecution.Start(props, executionCancellation);
            return await ProgressTaskState(outcome, props, executionCancellation);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(
            DispatcherExecutionProps props,
            IMessage message,
            IExecutionCancellation executionCancellation)
        {
            if (!InterruptionCreationExecution.IsCompleted)
            {
                var outcome = await InterruptionCreationExecution.Handle(props, message, executionCancellation);
                return await ProgressTaskState(outcome, props, executionCancellation);
            }

            // Once creation is complete, every message goes to the waiting execution, and its
            // outcome is returned without aggregation.
            return await WaitForInterruptionExecution.Handle(props, message, executionCancellation);
        }

        async Task<ExecutionOutcome> ProgressTaskState(
            ExecutionOutcome executionOutcome,
            DispatcherExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            // Starts the wait only once: creation must be complete, the wait must not be complete
            // yet, and the creation outcome must not have failed. Example: if creation reports a
            // failure, that outcome is returned unchanged and the wait never starts. If creation
            // is still in progress, its outcome is returned as is, and a later message continues
            // it.
            if (InterruptionCreationExecution.IsCompleted && !WaitForInterruptionExecution.IsCompleted && !executionOutcome.HasFailed)
            {
                var result = await WaitForInterruptionExecution.Start(props, executionCancellation);
                return ExecutionOutcome.Aggregate(executionOutcome, result);
            }

            return executionOutcome;
        }
    }
}
