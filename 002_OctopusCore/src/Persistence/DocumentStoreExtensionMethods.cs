using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Spaces;

namespace Octopus.Core.Persistence
{
    /// <summary>
    /// Every method here returns the store unchanged when it is a git store, and otherwise returns
    /// a store carrying a modified copy of its query context. The explanation parameter is accepted
    /// throughout but never read.
    /// </summary>
    public static class DocumentStoreExtensionMethods
    {
        /// <summary>
        /// Executes this action in the context of the system.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> AsSystemRunner<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            // The system-runner change is applied to whatever context the store already carries,
            // so earlier scoping such as ForSpace is kept rather than replaced.
            var queryContext = documentStore.GetQueryContext().AsSystemRunner();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Executes this action in the context of the system.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> AsSystemRunner<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            // Same as the read-only overload; the writable store is returned through
            // WithQueryContext so callers keep write access under the new context.
            var queryContext = documentStore.GetQueryContext().AsSystemRunner();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Executes this action with admin permissions.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> AsUserWithAllPermissions<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, but does implement permissions, to they're handled differently
            if (documentStore is IGitDocumentStore<TDocument, TKey> gitDocumentStore) return gitDocumentStore.AsUserWithAllPermissions();

            // Unlike the other methods, git stores are not passed through here; they get their own
            // all-permissions variant because they enforce permissions themselves.
            var queryContext = documentStore.GetQueryContext().AsUserWithAllPermissions();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Executes this action with admin permissions.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> AsUserWithAllPermissions<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, but does implement permissions, to they're handled differently
            if (documentStore is IGitDocumentStore<TDocument, TKey> gitDocumentStore) return gitDocumentStore.AsUserWithAllPermissions();

            // Non-git stores gain full permissions only through the query context, so this must be
            // applied before any query runs on the returned store.
            var queryContext = documentStore.GetQueryContext().AsUserWithAllPermissions();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Only deals with the query at the end, rather than checking if db entities are available.
        /// Use this for large datasets, when you don't need to worry about checking individual results.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> ApplyChecksToResultsOnly<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git queries are only checked when returning the results, there's nothing more we need to do.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            // Checks then run on final results only, so intermediate database entities are not
            // filtered one by one; this suits large result sets.
            var queryContext = documentStore.GetQueryContext().ApplyChecksToResultsOnly();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Only deals with the query at the end, rather than checking if db entities are available.
        /// Use this for large datasets, when you don't need to worry about checking individual results.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> ApplyChecksToResultsOnly<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git queries are only checked when returning the results, there's nothing more we need to do.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            // Same as the read-only overload, for writable stores.
            var queryContext = documentStore.GetQueryContext().ApplyChecksToResultsOnly();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Scopes queries by a partitions definition rather than a single space id; git stores
        /// ignore it.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> ForSpaceContext<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, SpacePartitionsDefinition definition, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpaceContext(definition);
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Writable counterpart of the definition-based space scoping above.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> ForSpaceContext<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, SpacePartitionsDefinition definition, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpaceContext(definition);
            return documentStore.WithQueryContext(queryContext);
        }


        /// <summary>
        /// Restricts queries to one space by id; for git stores no restriction is applied here.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> ForSpace<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            SpaceId spaceId, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpace(spaceId);
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Writable counterpart; a git store comes back unscoped.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> ForSpace<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore,
            SpaceId spaceId, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpace(spaceId);
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Same scoping as the SpaceId overload but takes the whole Space.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> ForSpace<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore,
            Space space,
            string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpace(space);
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Writable counterpart of the Space overload.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> ForSpace<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore,
            Space space,
            string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpace(space);
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Restricts queries to system-level documents; git stores pass through.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> ForSystemContext<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSystemContext();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Writable counterpart of ForSystemContext.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> ForSystemContext<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSystemContext();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Widens the scope to one space plus system-level documents.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> ForSpecificSpaceAndSystem<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, SpaceId spaceId, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpecificSpaceAndSystem(spaceId);
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Writable counterpart of ForSpecificSpaceAndSystem.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> ForSpecificSpaceAndSystem<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, SpaceId spaceId, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForSpecificSpaceAndSystem(spaceId);
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Removes space restriction so queries span every space partition.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> ForAllSpacePartitions<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForAllSpacePartitions();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Writable counterpart of ForAllSpacePartitions.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> ForAllSpacePartitions<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().ForAllSpacePartitions();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Adds system-level documents to the existing context rather than replacing its scope.
        /// </summary>
        public static IReadOnlyDocumentStore<TDocument, TKey> IncludeSystemContext<TDocument, TKey>(
            this IReadOnlyDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().IncludeSystemContext();
            return documentStore.WithQueryContext(queryContext);
        }

        /// <summary>
        /// Writable counterpart of IncludeSystemContext.
        /// </summary>
        public static IDocumentStore<TDocument, TKey> IncludeSystemContext<TDocument, TKey>(
            this IDocumentStore<TDocument, TKey> documentStore, string? explanation = null)
            where TDocument : class, IId<TKey>
        {
            // Git does not use query contexts, so no changes are required.
            if (documentStore is IGitDocumentStore<TDocument, TKey>) return documentStore;

            var queryContext = documentStore.GetQueryContext().IncludeSystemContext();
            return documentStore.WithQueryContext(queryContext);
        }
    }
}
