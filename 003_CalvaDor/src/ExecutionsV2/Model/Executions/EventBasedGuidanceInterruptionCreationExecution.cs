/*
 * Asks, over the message bus, for a guidance interruption to be created and then waits for the
 * reply. StartInternal sends a CreateGuidanceInterruptionCommand and stays Executing.
 * HandleInternal completes on a success event or fails on a failure event, but only when the
 * event's ExternalInterruptionId equals the one in the props. Every other message leaves the
 * execution Executing.
 */
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedGuidanceInterruptionCreationExecution : BaseGuidanceInterruptionCreationExecution
    {
        EventBasedGuidanceInterruptionCreationExecution(GuidanceInterruptionCreationExecutionId id) : base(id)
        {
        }

        public static EventBasedGuidanceInterruptionCreationExecution Create()
        {
            return new EventBasedGuidanceInterruptionCreationExecution(new GuidanceInterruptionCreationExecutionId());
        }

        protected override async Task<ExecutionOutcome> StartInternal(GuidanceInterruptionCreationExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // No real work is awaited, so the method finishes synchronously.
            await Task.CompletedTask;

            // RelatedDocumentIds is copied to an array and then into a read-only collection. For
            // CallbackOnExcludeGuidance, only whether it is set is sent, not the callback itself.
            var message = new CreateGuidanceInterruptionCommand(
                props.GuidanceInterruptionExecutionProps.ServerTaskId,
                props.GuidanceInterruptionExecutionProps.SpaceId,
                props.ExternalInterruptionId,
                props.GuidanceInterruptionExecutionProps.TaskLog.CorrelationId.ToCorrelationId(),
                props.GuidanceInterruptionExecutionProps.ActionName,
                props.GuidanceInterruptionExecutionProps.RelatedDocumentIds.ToArray().ToReadOnlyReferenceCollection<string>(),
                props.GuidanceInterruptionExecutionProps.WasLastAttempt,
                props.GuidanceInterruptionExecutionProps.CallbackOnExcludeGuidance != null,
                props.GuidanceInterruptionExecutionProps.ActionIsRequiredToRun);
            return ExecutionOutcome.Executing().WithMessages(message);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(GuidanceInterruptionCreationExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;

            // Matching on ExternalInterruptionId keeps replies meant for other interruptions from
            // completing this execution.
            if (message is GuidanceInterruptionCreationSucceededEvent guidanceInterruptionCreationSucceededEvent && guidanceInterruptionCreationSucceededEvent.ExternalInterruptionId.Equals(props.ExternalInterruptionId))
            {
                return ExecutionOutcome.Complete();
            }

            if (message is GuidanceInterruptionCreationFailedEvent guidanceInterruptionCreationFailedEvent && guidanceInterruptionCreationFailedEvent.ExternalInterruptionId.Equals(props.ExternalInterruptionId))
            {
                // ShouldWait is cleared only on the failure path; a success leaves it as it was.
                ShouldWait = false;
                
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(guidanceInterruptionCreationFailedEvent.ErrorMessage));
            }

            // Unrelated messages, and success or failure events for other interruptions, keep the
            // execution waiting.
            return ExecutionOutcome.Executing();
        }
    }
}
