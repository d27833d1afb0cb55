/*
 * Removes a document as a related document, asynchronously and with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public interface IDeleteDocument<in TDocument, TKey> where TDocument : class, IId<TKey>
{
    Task RemoveAsRelated(TDocument document, CancellationToken cancellationToken);
}
