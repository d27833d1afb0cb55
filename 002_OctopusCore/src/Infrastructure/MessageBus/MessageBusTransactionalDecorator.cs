/*
 * Holds back published events until the unit of work completes, then forwards every buffered event
 * to the wrapped bus in one call. Publish only appends to a shared list under a lock. The
 * completion handler registered in the constructor copies that list and publishes the copy.
 * Nothing reaches the inner bus unless the unit of work raises OnCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public class MessageBusTransactionalDecorator : IMessageBus
    {
        readonly IMessageBus inner;
        readonly List<(IEvent @event, IReadOnlyDictionary<string, object> metadata)> eventsAndMetadataToPublish = [];

        public MessageBusTransactionalDecorator(IUnitOfWork unitOfWork, IMessageBus inner)
        {
            this.inner = inner;
            unitOfWork.OnCompleted += OnUnitOfWorkCompleted;
        }

        async Task OnUnitOfWorkCompleted(EventArgs arg, CancellationToken cancellationToken)
        {
            IReadOnlyCollection<(IEvent @event, IReadOnlyDictionary<string, object> metadata)> eventsAndMetadata;
            lock (eventsAndMetadataToPublish)
            {
                // Copying under the lock lets further Publish calls proceed while the inner
                // publish is awaited, without changing the collection being sent.
                eventsAndMetadata = eventsAndMetadataToPublish.ToList();
            }

            await inner.Publish(eventsAndMetadata, cancellationToken);
        }

        public async Task Publish(IReadOnlyCollection<(IEvent Event, IReadOnlyDictionary<string, object> Metadata)> eventsAndMetadata, CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // To get rid of the warning about an async method lacking an await (and we won't want to await these)

            lock (eventsAndMetadataToPublish)
            {
                eventsAndMetadataToPublish.AddRange(eventsAndMetadata);
            }
        }
    }
}
