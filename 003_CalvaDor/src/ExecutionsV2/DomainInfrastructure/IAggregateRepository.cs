/*
 * Declares an aggregate store whose Track and LoadSingle are generic over the aggregate type and
 * its id type. LoadSingle may return null, and PopAllMessages returns NServiceBus messages as a
 * read-only collection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.DomainInfrastructure;

public interface IAggregateRepository
{
    Task Track<T, TId>(T aggregate, CancellationToken cancellationToken)
        where T : class, IAggregate<TId>;

    Task<T?> LoadSingle<T, TId>(TId id, CancellationToken cancellationToken) where T : class, IAggregate<TId>;
    IReadOnlyCollection<IMessage> PopAllMessages();
}
