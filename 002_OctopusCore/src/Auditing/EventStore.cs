/*
 * Stores audit events by asking the query executor provider for an executor on every call and
 * passing it, together with the event builder, to the raw event store. There are three overload
 * families, each with a synchronous and an async form. One takes an untyped builder, one takes a
 * typed document with an explicit key type, and one takes a typed document only. The class keeps
 * no state of its own beyond the two injected dependencies.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence.Database;
using Octopus.Data.Model;

namespace Octopus.Core.Auditing
{
    public class EventStore : IEventStore
    {
        private readonly IRawEventStore rawEventStore;
        private readonly IQueryExecutorProvider queryExecutorProvider;

        public EventStore(IRawEventStore rawEventStore, IQueryExecutorProvider queryExecutorProvider)
        {
            this.rawEventStore = rawEventStore;
            this.queryExecutorProvider = queryExecutorProvider;
        }

        public Event Store(EventBuilder eventBuilder)
        {
            var executor = queryExecutorProvider.Get();
            return rawEventStore.Store(executor, eventBuilder);
        }

        public async Task<Event> StoreAsync(EventBuilder eventBuilder, CancellationToken cancellationToken)
        {
            // The cancellation token is passed both to fetching the executor and to the store
            // call, so cancelling can stop either step.
            var executor = await queryExecutorProvider.GetAsync(cancellationToken);
            return await rawEventStore.StoreAsync(executor, eventBuilder, cancellationToken);
        }

        /// <summary>
        /// TKey is the type of the document's Id through IId&lt;TKey&gt;. The caller has to give it
        /// explicitly because it cannot be inferred from the builder.
        /// </summary>
        public Event Store<TDocument, TKey>(EventBuilder<TDocument> eventBuilder)
            where TDocument : class, IId<TKey>
        {
            var executor = queryExecutorProvider.Get();
            return rawEventStore.Store<TDocument, TKey>(executor, eventBuilder);
        }

        public async Task<Event> StoreAsync<TDocument, TKey>(EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            var executor = await queryExecutorProvider.GetAsync(cancellationToken);
            return await rawEventStore.StoreAsync<TDocument, TKey>(executor, eventBuilder, cancellationToken);
        }

        /// <summary>
        /// Same flow as the overloads above, written as an expression body. The document only has
        /// to be a class here, with no id constraint.
        /// </summary>
        public Event Store<TDocument>(EventBuilder<TDocument> eventBuilder) where TDocument : class
            => rawEventStore.Store(queryExecutorProvider.Get(), eventBuilder);

        public async Task<Event> StoreAsync<TDocument>(EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class
            => await rawEventStore.StoreAsync(await queryExecutorProvider.GetAsync(cancellationToken), eventBuilder, cancellationToken);
    }
}
