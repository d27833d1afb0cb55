/*
 * Pipeline behavior that lets the rest of the pipeline run first, then dispatches the messages the
 * scoped IAggregateRepository has collected. Events are published, delayed commands are scheduled
 * after their delay, and commands are sent, each phase inside its own activity span.
 */
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using CalvaDor.ExecutionsV2.DomainInfrastructure;
using Octopus.ServiceBus.Abstractions;

// ReSharper disable CheckNamespace - the ExecutionEndpoints namespace is imported by another project to enable re-use
namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;

public class PublishMessagesBehaviour : Behavior<IIncomingLogicalMessageContext>
{
    public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
    {
        var spanName = $"{nameof(PublishMessagesBehaviour)},{nameof(Invoke)}";
        using var _ = ServiceBusActivitySource.Source.StartActivity(spanName);

        // If the downstream pipeline throws, the exception propagates from here and no collected
        // messages are dispatched.
        await next().ConfigureAwait(false);

        using (ServiceBusActivitySource.Source.StartActivity($"{nameof(PublishMessagesBehaviour)},PublishMessages"))
        {
            // Resolved from the message's scope, so these are the messages gathered while handling
            // this message.
            var aggregateRepository = context.Builder.GetRequiredService<IAggregateRepository>();
            var messages = aggregateRepository.PopAllMessages();

            foreach (var message in messages)
            {
                // Cases are tested top to bottom, so a message matching several interfaces takes
                // the first branch it matches.
                switch (message)
                {
                    case IEvent ev:
                        await context.Publish(ev);
                        break;
                    case IDelayedCommand cmd:
                        await context.ProcessAfterDelay(cmd.Command, cmd.Delay);
                        break;
                    case ICommand cmd:
                        await context.Send(cmd);
                        break;
                    default:
                        // An unrecognised type stops the loop, leaving any later messages in this
                        // batch undispatched.
                        throw new InvalidOperationException($"Unexpected message type '{message.GetType().FullName}'.  Ensure it is one of {nameof(IEvent)}, {nameof(IDelayedCommand)}<ICommand> or {nameof(ICommand)}.");
                }
            }
        }
    }
}
