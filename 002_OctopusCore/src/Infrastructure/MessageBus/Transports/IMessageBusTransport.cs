using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;

namespace Octopus.Core.Infrastructure.MessageBus.Transports
{
    /// <summary>
    /// Publishes messages to a message bus, and create listeners to handle those messages.
    /// </summary>
    public interface IMessageBusTransport
    {
        /// <summary>
        /// Returns one result for each publish.
        /// </summary>
        Task<IReadOnlyCollection<PublishResult>> Publish(IMessageBusManifest events, CancellationToken cancellationToken);
        /// <summary>
        /// Gives each pending event for the consumer group to the dispatch action.
        /// </summary>
        Task DispatchPendingEventsFor(string consumerGroupId, Func<MessageBusEvent, CancellationToken, Task> dispatchAction, CancellationToken cancellationToken);
    }
}
