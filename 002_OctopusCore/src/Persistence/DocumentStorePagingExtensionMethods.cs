using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public static class DocumentStorePagingExtensionMethods
{
    const int DefaultPageSize = 500;

    /// <summary>
    /// Yields the documents of a query over the store one page at a time (in id order), so a large
    /// result is never held in memory at once.
    /// </summary>
    public static async IAsyncEnumerable<TDocument> GetPagedResults<TDocument, TKey>(this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
        IQueryable<TDocument> query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
        where TDocument : class, IId<TKey>
    {
        var ordered = query.OrderBy(d => d.Id);
        for (var skip = 0; ; skip += DefaultPageSize)
        {
            var page = await ordered.Skip(skip).Take(DefaultPageSize).ToListAsync(cancellationToken);
            foreach (var document in page)
                yield return document;

            if (page.Count < DefaultPageSize)
                yield break;
        }
    }
}
