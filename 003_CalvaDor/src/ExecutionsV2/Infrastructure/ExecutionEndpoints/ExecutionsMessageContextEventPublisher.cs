using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    /// <summary>
    /// Publishes events through the pipeline context of the message being handled. Publishes therefore
    /// pass through the outgoing behaviors and follow that message's transport transaction.
    /// </summary>
    public class ExecutionsMessageContextEventPublisher : IEventPublisher
    {
        readonly IPipelineContext context;

        public ExecutionsMessageContextEventPublisher(IPipelineContext context)
        {
            this.context = context;
        }

        public async Task Publish(IEvent fact, PublishOptions options, CancellationToken cancellationToken)
        {
            await context.Publish(fact, options);
        }
    }
}
