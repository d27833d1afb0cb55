/*
 * Base for NServiceBus sagas that turns a SagaResponse into bus operations. It first sends the
 * commands, then publishes the events, and finally marks the saga complete if the response says
 * so. Response messages that are neither commands nor events are never sent.
 */
using NServiceBus;
using System.Runtime.CompilerServices;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus.Retention;

public abstract class OctopusNsbSaga<T> : Saga<T> where T : class, IContainSagaData, new()
{
    protected async Task ApplyChanges(IMessageHandlerContext context, SagaResponse response)
    {
        foreach (var messageToSend in response.Commands)
        {
            // A delayed command is unwrapped, and only its inner Command is sent, with a delivery
            // delay taken from the wrapper.
            if (messageToSend is IDelayedCommand delayedMessageToSend)
            {
                var options = new SendOptions();
                options.DelayDeliveryWith(delayedMessageToSend.Delay);
                await context.Send(delayedMessageToSend.Command, options);
                continue;
            }
            
            await context.Send(messageToSend);
        }

        foreach (var eventToPublish in response.Events)
        {
            await context.Publish(eventToPublish);
        }

        if (response.IsComplete)
        {
            MarkAsComplete();
        }
    }
}
