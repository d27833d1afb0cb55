/*
 * Deletes the documents related to a given document through the supplied query executor, with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes;

public interface IDeleteRelatedDocumentsCommand
{
    Task Delete<TDocument, TKey>(TDocument document, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken) where TDocument : class, IId<TKey>;
}
