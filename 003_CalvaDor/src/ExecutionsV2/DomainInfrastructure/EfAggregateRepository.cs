/*
 * Holds at most one aggregate per repository instance, backed by an EF Core context. Track
 * registers a new aggregate, LoadSingle returns the held aggregate or queries the database for it,
 * and PopAllMessages drains the held aggregate's pending messages. Once an aggregate is held,
 * tracking another one or loading a different id throws, so each instance works with a single
 * aggregate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using CalvaDor.ExecutionsV2.Persistence;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.DomainInfrastructure;

public class EfAggregateRepository : IAggregateRepository
{
    readonly ExecutionsDbContext dbContext;
    /// <summary>
    /// Set by Track or LoadSingle and not cleared anywhere in this class.
    /// </summary>
    IAggregate? trackedAggregate;

    public EfAggregateRepository(ExecutionsDbContext dbContext)
    {
        this.dbContext = dbContext;
    }

    public async Task Track<T, TId>(T aggregate, CancellationToken cancellationToken)
        where T : class, IAggregate<TId>
    {
        if (trackedAggregate != null)
            throw new InvalidOperationException("An aggregate already exists here, cannot create a new one");

        await dbContext.AddAsync(aggregate, cancellationToken);
        trackedAggregate = aggregate;
    }

    public async Task<T> LoadSingle<T, TId>(TId id, CancellationToken cancellationToken)
        where T : class, IAggregate<TId>
    {
        if (trackedAggregate != null)
        {
            // The cast throws InvalidCastException before the id check if the held aggregate is
            // not a T.
            var aggregate = (T)trackedAggregate;
            if (!Equals(aggregate.Id, id))
                throw new InvalidOperationException(
                    "Tried to get a different entity from the repository than what has already been loaded. Only write to 1 aggregate at a time.");

            return aggregate;
        }

        var loadedAggregate = await dbContext.Set<T>()
            .AsSplitQuery() // required to avoid a cartesian explosion
            .FirstOrDefaultAsync(a => Equals(a.Id, id), cancellationToken);

        trackedAggregate = loadedAggregate!;
        return loadedAggregate!;
    }

    public IReadOnlyCollection<IMessage> PopAllMessages()
    {
        if (trackedAggregate is null)
            return Array.Empty<IMessage>();

        // The messages are copied before ClearMessages, so the returned array is unaffected by the
        // clear.
        var messages = trackedAggregate.Messages.ToArray();

        trackedAggregate.ClearMessages();

        return messages;
    }
}
