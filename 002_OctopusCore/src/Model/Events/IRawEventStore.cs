/*
 * Stores events in the same shapes as IEventStore, except that every store call takes the caller's
 * session. The event is therefore written through an executor the caller already holds, not one
 * chosen by the store.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Events
{
    public interface IRawEventStore
    {
        /// <summary>
        /// The first six overloads take an IWriteQueryExecutor. They pair blocking and async
        /// versions for the untyped builder, the keyed document builder and the any-class builder.
        /// </summary>
        Event Store(IWriteQueryExecutor session, EventBuilder eventBuilder);
        Task<Event> StoreAsync(IWriteQueryExecutor session, EventBuilder eventBuilder, CancellationToken cancellationToken);
        /// <summary>
        /// Here too the key type is not inferable and must be passed explicitly as a type argument.
        /// </summary>
        Event Store<TDocument, TKey>(IWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder) where TDocument : class, IId<TKey>;
        Task<Event> StoreAsync<TDocument, TKey>(IWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Event Store<TDocument>(IWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder) where TDocument : class;
        Task<Event> StoreAsync<TDocument>(IWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class;
        /// <summary>
        /// The same six shapes repeat, this time taking an IRawWriteQueryExecutor session.
        /// </summary>
        Event Store(IRawWriteQueryExecutor session, EventBuilder eventBuilder);
        Task<Event> StoreAsync(IRawWriteQueryExecutor session, EventBuilder eventBuilder, CancellationToken cancellationToken);
        Event Store<TDocument, TKey>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder) where TDocument : class, IId<TKey>;
        Task<Event> StoreAsync<TDocument, TKey>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Event Store<TDocument>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder) where TDocument : class;
        Task<Event> StoreAsync<TDocument>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class;
        /// <summary>
        /// Unlike the store calls, this one reads through an OctopusDbContext instead of a query
        /// executor, and it returns a long.
        /// </summary>
        long GetCurrentAutoId(OctopusDbContext dbContext);

        /// <summary>
        /// Reads where the named pointer stands in the event stream, through the caller's session.
        /// </summary>
        Task<EventProcessingPointerCheckPoint> GetPointerCheckPoint(EventProcessingPointerCheckPoints pointer, IWriteQueryExecutor session);
    }
}
