/*
 * Passes each action-execution-completed event's execution, project, action, machine, correlation
 * and failure details to ActionEventPublisher, inside a tracing activity linked to the message
 * headers.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.ActionEvents;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnActionExecutionCompletes
{
    [Endpoint("CoreEndpoint")]
    public class RaiseAnActionEvent : IHandleMessages<ActionExecutionCompletedServiceBusEvent>
    {
        private ActionEventPublisher actionEventPublisher;

        public RaiseAnActionEvent(ActionEventPublisher actionEventPublisher)
        {
            this.actionEventPublisher = actionEventPublisher;
        }

        public async Task Handle(ActionExecutionCompletedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ActionExecutionCompletedServiceBusEvent");
            // Arguments are forwarded one to one from the event, together with the handler's
            // cancellation token.
            await actionEventPublisher.Publish(fact.ExecutionId, fact.ExecutionType, fact.ProjectId, fact.ActionId,
                fact.ActionType, fact.MachineId, fact.CorrelationId, fact.Failed, context.CancellationToken);
        }
    }
}
