/*
 * Waits for a guidance interruption to be answered, reacting to bus events instead of polling.
 * Start and Handle both complete at once when the props say no wait is needed. Otherwise Start
 * leaves the execution running and Handle watches the messages that arrive. Only a guidance
 * interruption submitted event is mapped to the domain interruption and checked against the props'
 * external interruption id. A match that carries an outcome stores that outcome on the base class
 * and completes; every other message keeps the execution running.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedWaitForGuidanceInterruptionExecution : BaseWaitForGuidanceInterruptionExecution
    {
        /// <summary>
        /// The constructor is private, so instances come only from Create, which supplies a fresh
        /// id.
        /// </summary>
        private EventBasedWaitForGuidanceInterruptionExecution(WaitForGuidanceInterruptionExecutionId id) : base(id)
        {
        }

        public static EventBasedWaitForGuidanceInterruptionExecution Create()
        {
            return new EventBasedWaitForGuidanceInterruptionExecution(new WaitForGuidanceInterruptionExecutionId());
        }

        protected override async Task<ExecutionOutcome> StartInternal(GuidanceWaitForInterruptionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // async wrapper
            await Task.CompletedTask;
            
            // With no wait needed there is nothing to listen for, so the execution finishes at
            // once instead of staying in Executing.
            if (!props.ShouldWait)
            {
                return ExecutionOutcome.Complete();
            }

            return ExecutionOutcome.Executing();
        }

        protected override async Task<ExecutionOutcome> HandleInternal(GuidanceWaitForInterruptionExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // async wrapper
            await Task.CompletedTask;
            
            // ShouldWait is checked again here, so a message that reaches an execution which never
            // needed to wait also completes it.
            if (!props.ShouldWait)
            {
                return ExecutionOutcome.Complete();
            }
            
            switch (message)
            {
                case GuidanceInterruptionSubmittedEvent guidanceInterruptionSubmittedEvent:
                    var interruption = MapFromInterruptionDtoToExecutionsInterruption.Map(guidanceInterruptionSubmittedEvent.InterruptionDto);
                    return ProcessInterruptionSubmission(props, interruption);
                // Any other message type returns Executing, so the execution keeps waiting.
                default:
                    return ExecutionOutcome.Executing();
            }
        }

        ExecutionOutcome ProcessInterruptionSubmission(GuidanceWaitForInterruptionExecutionProps props, ExecutionsBaseInterruption interruption)
        {
            // A submitted interruption of another kind leaves the execution waiting.
            if (interruption is not ExecutionsGuidanceInterruption guidanceInterruption)
            {
                return ExecutionOutcome.Executing();
            }

            // Several waiting executions can see the same event; only the one whose props hold the
            // same external id acts on it.
            if (guidanceInterruption.ExternalId != props.ExternalInterruptionId)
            {
                // The message isn't from the current execution
                return ExecutionOutcome.Executing();
            }

            // A match with no outcome fails with a general error, so the execution never completes
            // without a result.
            if (!guidanceInterruption.Outcome.HasValue)
            {
                // Should never happen
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError("Interruption has been submitted, but no outcome was provided"));
            }

            // The outcome is stored before Complete is returned, so code that reads the finished
            // execution sees the chosen outcome.
            Outcome = guidanceInterruption.Outcome;
            return ExecutionOutcome.Complete();
        }
    }
}
