/*
 * Gives any document with a key a default set of events: each lifecycle call (created, modified,
 * deleted) yields exactly one event builder. The methods are virtual so subclasses can yield
 * different or extra events.
 */
using System.Runtime.CompilerServices;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Events.Contributors;

public class DefaultEventContributor<TDocument, TKey> : IContributeEvent<TDocument, TKey> where TDocument : class, IId<TKey>
{
    public virtual async IAsyncEnumerable<EventBuilder> Created(TDocument document, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Awaiting an already-completed task lets this method be an async iterator without doing
        // real asynchronous work, so the single yield happens at once.
        await Task.CompletedTask;
        yield return this.CreatedEvent(document);
    }

    public virtual async IAsyncEnumerable<EventBuilder> Modified(TDocument fromDocument, TDocument toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Only the new state goes into the default event. fromDocument is passed in but not read
        // here.
        yield return this.ModifiedEvent(toDocument);
    }

    public virtual async IAsyncEnumerable<EventBuilder> Deleted(TDocument document, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        yield return this.DeletedEvent(document);
    }
}
