/*
 * Turns document changes into event builders for creation, a from-to modification and deletion,
 * each as a cancellable async stream. Because TDocument is contravariant, a contributor for a base
 * document type also serves derived types.
 */
using System.Collections.Generic;
using System.Threading;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Events
{
    public interface IContributeEvent<in TDocument, TKey> where TDocument : IId<TKey>
    {
        IAsyncEnumerable<EventBuilder> Created(TDocument document, CancellationToken cancellationToken);
        IAsyncEnumerable<EventBuilder> Modified(TDocument fromDocument, TDocument toDocument, CancellationToken cancellationToken);
        IAsyncEnumerable<EventBuilder> Deleted(TDocument document, CancellationToken cancellationToken);
    }
}
