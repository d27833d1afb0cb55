/*
 * Handles a service messages found event on the core endpoint. It traces the handling, turns the
 * event's task execution context DTO into a core context, and builds a publisher from the injected
 * factory using that context and the message's cancellation token. It then hands each notification
 * action to that publisher in the order the event lists them.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using NServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenScriptOutputHasBeenProcessed;

[Endpoint("CoreEndpoint")]
public class PublishServiceMessages : IHandleMessages<ServiceMessagesNotificationsFoundEvent>
{
    readonly IDeploymentServiceMessagesPublisher.Factory serviceMessagePublisherFactory;

    public PublishServiceMessages(IDeploymentServiceMessagesPublisher.Factory serviceMessagePublisherFactory)
    {
        this.serviceMessagePublisherFactory = serviceMessagePublisherFactory;
    }

    public async Task Handle(ServiceMessagesNotificationsFoundEvent message, IMessageHandlerContext context)
    {
        // The activity is disposed when the method ends, so the trace span covers the mapping and
        // every publish.
        using var activity = ActivitySources.Default.BeginTracingHandlerMethod(message, context);
        await Task.CompletedTask;

        var taskExecutionContext = MapFromTaskExecutionContextDtoToTaskExecutionContext.Map(message.TaskExecutionContext);
        // One publisher serves every action in this message, and the factory needs the mapped
        // context before it can build it.
        var serviceMessagesPublisher = serviceMessagePublisherFactory(taskExecutionContext, context.CancellationToken);

        foreach (var action in message.ServiceMessageNotificationActions)
        {
            serviceMessagesPublisher.Publish(action);
        }
    }
}
