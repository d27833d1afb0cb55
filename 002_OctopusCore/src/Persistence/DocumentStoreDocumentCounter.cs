/*
 * Counts documents through a document store, either across all space partitions or within one
 * space. A predicate expression can be passed to narrow the count; it goes to the query as an
 * expression.
 */
using System.Linq.Expressions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Persistence;

public class DocumentStoreDocumentCounter<TDocument, TId>(IDocumentStore<TDocument, TId> documentStore) : ICountDocuments<TDocument, TId> where TDocument : class, IId<TId>
{
    public int SystemWideCount(Expression<Func<TDocument, bool>>? predicate = null)
    {
        var query = documentStore.ForAllSpacePartitions().Query();
        // With a null predicate, every row the scoped query returns is counted.
        return predicate is not null ? query.Count(predicate) : query.Count();
    }

    public int SpaceWideCount(SpaceId spaceId, Expression<Func<TDocument, bool>>? predicate = null)
    {
        var query = documentStore.ForSpace(spaceId).Query();
        return predicate is not null ? query.Count(predicate) : query.Count();
    }
}
