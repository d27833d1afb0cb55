using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.ExecutionsV2.OpenTelemetry;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ExecutionsV2.Orchestrators
{
    /// <summary>
    /// Turns a space-less cancellation event into its V2 form by reading the space from the message
    /// header, and republishes it so V2 handlers only ever see space-aware cancellations.
    /// </summary>
    [Endpoint("ExecutionsEndpoint")]
    public class ServiceBusMessageMigrator : IHandleMessages<ServerTaskCancellingServiceBusEvent>
    {
        readonly ExecutionsDbContext dbContext;

        public ServiceBusMessageMigrator(ExecutionsDbContext dbContext)
        {
            this.dbContext = dbContext;
        }

        /// <summary>
        /// NOTE: This class existing is not what we want we would prefer the client to send us a V2 message when it
        /// comes to cancel, clients are remote and they just are updated out of lock step, so this class is needed
        /// until we can be sure the clients have a more modern machine.  At that point we should just remove
        /// This handler will convert a random message into a space one.
        ///
        /// Also NOTE/APOLOGY: This class was copied from the ServerTask version and the subsequent handling added in,
        /// normally we would introduce a:
        ///
        /// ServerTaskCancellationClientHandler ->  ServerTaskService V1 | ServerTaskService V2
        ///
        /// But we simply want an Anti Corruption layer.
        /// </summary>
        public async Task Handle(ServerTaskCancellingServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var activity = ExecutionV2ActivitySource.Source.BeginTracingHandlerMethod(fact, context); ;

            // A missing SpaceId header cannot be defaulted; throwing leaves the message to
            // NServiceBus recoverability rather than publishing a V2 event with no space.
            if (!context.MessageHeaders.TryGetValue("SpaceId", out var rawSpaceId))
            {
                throw new DomainException("ServerTaskCancellingServiceBusEvent must have a SpaceId header");
            }

            // Only the task id is carried over from the old event; the space id comes from the
            // header, never from the event body.
            await context.Publish(
                new ServerTaskCancellingServiceBusEventV2(fact.ServerTaskId, rawSpaceId.ToSpaceId()));
        }
    }
}
