/*
 * Checks that a document may be deleted, accepting a null model and returning a ValueTask.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Deletion;

public interface IDocumentDeletionVetoCheck<in TDocument, TKey> where TDocument : class, IId<TKey>
{
    ValueTask EnsureCanBeDeleted(TDocument? model, CancellationToken cancellationToken);
}
