/*
 * Resolves lifecycles from a read-only document store using tokens that may be either an Id or a
 * name. Lookups try the token as an Id and also match it against the Name property. The
 * single-token method throws when neither lookup finds anything, while the batch method returns
 * whatever it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Projects.Channels;

public static class LifecycleDocumentStoreExtensionMethods
{
    public static Lifecycle Find(this IReadOnlyDocumentStore<Lifecycle, string> documentStore, string name)
    {
        // Case-sensitive name match that returns null when no lifecycle has this name.
        return documentStore.Query().FirstOrDefault(l => l.Name.Equals(name));
    }

    /// <summary>
    /// Get lifecycles by Id or name using a single <see cref="IReadOnlyDocumentStore{TEntity,TKey}.TryGetManyAsync(IReadOnlyList{string}, CancellationToken)"/> call with all tokens, plus name resolution
    /// batched in chunks of at most 500 tokens per query.
    /// </summary>
    public static async Task<IReadOnlyCollection<TLifecycle>> FindAsync<TLifecycle>(this IReadOnlyDocumentStore<TLifecycle, string> documentStore, IEnumerable<LifecycleIdOrName> idsOrNames, CancellationToken cancellationToken) where TLifecycle : LifecycleBase
    {
        if (idsOrNames is null) throw new ArgumentNullException(nameof(idsOrNames));

        // Each token is tried both as an Id and as a name.
        var tokens = idsOrNames.Select(x => x.Value).ToArray();
        var results = await documentStore.TryGetManyAsync(tokens, cancellationToken);

        var resolvedFromNames = new List<TLifecycle>();
        // Chunks of 500 cap how many names each Contains query must match.
        foreach (var tokensBatch in tokens.BatchWithBlockSize(500))
        {
            resolvedFromNames.AddRange(
                await documentStore.Query()
                                .Where(x =>
                                       tokensBatch.Contains(x.Name))
                                .ToListAsync(cancellationToken)
            );
        }

        // Union removes lifecycles found by both Id and name, using the type's default equality,
        // and does not follow input order.
        return results
               .Union(resolvedFromNames)
               .ToArray();
    }

    public static async Task<TLifecycle> GetByIdOrName<TLifecycle>(this IReadOnlyDocumentStore<TLifecycle, string> documentStore, LifecycleIdOrName idOrName, CancellationToken cancellationToken) where TLifecycle : LifecycleBase
    {
        if (idOrName is null) throw new ArgumentNullException(nameof(idOrName));

        var lifecycle = await documentStore.GetOrNullAsync(idOrName.Value, cancellationToken);
        if (lifecycle is null)
            lifecycle = await documentStore.Query().Where(e => e.Name.Equals(idOrName.Value)).FirstOrDefaultAsync(cancellationToken);

        // Tokens matching neither an Id nor a name raise an exception that records the token.
        return lifecycle ?? throw new EntityNotFoundException()
                                     .WithEntityType(typeof(Lifecycle))
                                     .WithEntityIdOrName(idOrName);
    }
}
