/*
 * Persists an event built by an EventBuilder and returns the stored Event, with a blocking and an
 * async form of each call. The three pairs differ by builder: untyped, typed by a keyed document,
 * and typed by any class.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Events
{
    public interface IEventStore
    {
        Event Store(EventBuilder eventBuilder);
        Task<Event> StoreAsync(EventBuilder eventBuilder, CancellationToken cancellationToken);
        /// <summary>
        /// TKey appears only in the constraint, so C# cannot infer it and callers must name both
        /// type arguments.
        /// </summary>
        Event Store<TDocument, TKey>(EventBuilder<TDocument> eventBuilder) where TDocument : class, IId<TKey>;
        Task<Event> StoreAsync<TDocument, TKey>(EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
        Event Store<TDocument>(EventBuilder<TDocument> eventBuilder) where TDocument : class;
        Task<Event> StoreAsync<TDocument>(EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class;
    }
}
