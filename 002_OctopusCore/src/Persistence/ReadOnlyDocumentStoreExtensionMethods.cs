/*
 * Extension methods that apply per-call options to a document store and then run the read or write
 * on the scoped store. Query-side methods send IQueryOptions through WithQueryOptions, which can
 * switch identity, narrow to a space partition, relax assertions and add system context.
 * Command-side methods send ICommandOptions through WithCommandOptions, which applies only the
 * identity switch and space partition. GetMany and GetManyAsync build on TryGetMany and check the
 * result against the requested ids before returning it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence
{
    public static class ReadOnlyDocumentStoreExtensionMethods
    {
        /// <summary>
        /// Fetches with TryGetMany and then runs EnsureAllRequestedDocumentsWereFound against
        /// requiredIds. The caller gets the same list TryGetMany produced, but only after that
        /// completeness check.
        /// </summary>
        public static IReadOnlyList<TDocument> GetMany<TDocument, TKey>(this IReadOnlyDocumentStore<TDocument, TKey> documentStore, IReadOnlyCollection<TKey> requiredIds)
            where TDocument : class, IId<TKey>
        {
            var documents = documentStore.TryGetMany(requiredIds);

            documents.EnsureAllRequestedDocumentsWereFound(requiredIds);

            return documents;
        }

        public static async Task<IReadOnlyList<TDocument>> GetManyAsync<TDocument, TKey>(this IReadOnlyDocumentStore<TDocument, TKey> documentStore, IReadOnlyCollection<TKey> requiredIds, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            var documents = await documentStore.TryGetManyAsync(requiredIds, cancellationToken);

            documents.EnsureAllRequestedDocumentsWereFound(requiredIds);

            return documents;
        }

        /// <summary>
        /// Scopes the store first and then calls the option-free GetManyAsync, so the completeness
        /// check still runs on the scoped results.
        /// </summary>
        public static async Task<IReadOnlyList<TDocument>> GetManyAsync<TDocument, TKey>(this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            IReadOnlyCollection<TKey> ids,
            IQueryOptions options,
            CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            return await documentStore.WithQueryOptions(options).GetManyAsync(ids, cancellationToken);
        }

        /// <summary>
        /// Reads the documents of the given ids, each once however often its id is given; ids
        /// that find no document are left out instead of failing.
        /// </summary>
        public static async Task<IReadOnlyList<TDocument>> GetAllById<TDocument, TKey>(this IReadOnlyDocumentStore<TDocument, TKey> documentStore, IEnumerable<TKey> ids, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            // ToArray materialises the distinct ids once, which gives TryGetManyAsync the
            // IReadOnlyCollection it takes.
            return await documentStore.TryGetManyAsync(ids.Distinct().ToArray(), cancellationToken);
        }

        public static IQueryable<TDocument> Query<TDocument, TKey>(this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            IQueryOptions options)
            where TDocument : class, IId<TKey>
        {
            return documentStore.WithQueryOptions(options).Query();
        }

        public static async Task Add<TDocument, TKey>(this IDocumentStore<TDocument, TKey> documentStore,
            TDocument document,
            ICommandOptions options,
            CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            await documentStore.WithCommandOptions(options).Add(document, cancellationToken);
        }

        public static async Task<TDocument> Get<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            TKey id,
            IQueryOptions queryOptions,
            CancellationToken cancellationToken
            ) where TDocument : class, IId<TKey>
        {
            return await documentStore.WithQueryOptions(queryOptions).GetAsync(id, cancellationToken);
        }

        public static async Task<TDocument?> GetOrNull<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            TKey id,
            IQueryOptions options,
            CancellationToken cancellationToken
        ) where TDocument : class, IId<TKey>
        {
            return await documentStore.WithQueryOptions(options).GetOrNullAsync(id, cancellationToken);
        }

        public static async Task<IReadOnlyList<TDocument?>> TryGetMany<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            IReadOnlyCollection<TKey> ids,
            IQueryOptions options,
            CancellationToken cancellationToken
        ) where TDocument : class, IId<TKey>
        {
            return await documentStore.WithQueryOptions(options).TryGetManyAsync(ids, cancellationToken);
        }

        public static async Task Update<TDocument, TKey>(this IDocumentStore<TDocument, TKey> documentStore,
            TDocument document,
            ICommandOptions options,
            CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            await documentStore.WithCommandOptions(options).Update(document, cancellationToken);
        }

        /// <summary>
        /// Each step wraps the store returned by the step before, in a fixed order: identity, space
        /// partition, result-only checks, system context. For example, RunAs SystemRunner with a
        /// partition definition and StrictAssertionsForQueries true yields
        /// AsSystemRunner().ForSpaceContext(definition), with no further wrapping.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> WithQueryOptions<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            IQueryOptions options)
            where TDocument : class, IId<TKey>
        {
            var scopedDocumentStore = documentStore;

            // Any RunAs value other than the two listed keeps the store's current identity.
            scopedDocumentStore = options.RunAs switch
                                  {
                                      UserContext.SystemRunner => scopedDocumentStore.AsSystemRunner(),
                                      UserContext.UserWithAllPermissions => scopedDocumentStore.AsUserWithAllPermissions(),
                                      _ => scopedDocumentStore
                                  };

            if (options.SpacePartitionsDefinition is not null) scopedDocumentStore = scopedDocumentStore.ForSpaceContext(options.SpacePartitionsDefinition);
            // With strict assertions off, permission checks are applied to the returned rows only.
            if (!options.StrictAssertionsForQueries) scopedDocumentStore = scopedDocumentStore.ApplyChecksToResultsOnly();
            if (options.AddSystemContext) scopedDocumentStore = scopedDocumentStore.IncludeSystemContext();

            return scopedDocumentStore;
        }

        /// <summary>
        /// Command-side counterpart of WithQueryOptions that applies only the identity switch and
        /// the space partition, in that order.
        /// </summary>
        private static IDocumentStore<TDocument, TKey> WithCommandOptions<TDocument, TKey>(this IDocumentStore<TDocument, TKey> documentStore,
            ICommandOptions options)
            where TDocument : class, IId<TKey>
        {
            var scopedDocumentStore = documentStore;

            scopedDocumentStore = options.RunAs switch
                                  {
                                      UserContext.SystemRunner => scopedDocumentStore.AsSystemRunner(),
                                      UserContext.UserWithAllPermissions => scopedDocumentStore.AsUserWithAllPermissions(),
                                      _ => scopedDocumentStore
                                  };

            if (options.SpacePartitionsDefinition is not null) scopedDocumentStore = scopedDocumentStore.ForSpaceContext(options.SpacePartitionsDefinition);

            return scopedDocumentStore;
        }
    }
}
