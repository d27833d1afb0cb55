/*
 * Serves typed documents from a git-backed transaction, with an access checker gating each read
 * and write. Reads go through `documentTransaction`, then pass a view check unless
 * `HasAllPermissions` is set. List reads drop vetoed documents instead of throwing. `Add` stamps
 * last-modified, rejects an existing ID, checks create rights, then writes. Queries run in memory
 * over the visible document list, and the scoping methods return either this instance or an
 * elevated copy sharing the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Time;

namespace Octopus.Core.Persistence.Git
{
    public class GitDocumentStore<TDocument, TKey> : IDocumentStore<TDocument, TKey>, IGitDocumentStore<TDocument, TKey>
        where TDocument : class, IId<TKey>
    {
        readonly IGitDocumentTransaction documentTransaction;
        readonly IClock clock;
        readonly IGitAccessChecker<TDocument> gitAccessChecker;

        public GitDocumentStore(
            IGitDocumentTransaction documentTransaction,
            IClock clock,
            IGitAccessChecker<TDocument> gitAccessChecker)
        {
            this.documentTransaction = documentTransaction;
            this.clock = clock;
            this.gitAccessChecker = gitAccessChecker;
        }

        /// <summary>
        /// Settable only through `init`, so the only way to turn it on is the new instance built by
        /// `AsUserWithAllPermissions`. It skips view checks and list filtering, but update, create
        /// and delete checks still run.
        /// </summary>
        protected bool HasAllPermissions { get; init; }

        public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
        {
            // The document is loaded before the permission check, so `AssertCanViewDocument` can
            // inspect its content.
            var document = await documentTransaction.GetDocument<TDocument, TKey>(id, cancellationToken);

            AssertCanViewDocument(document);

            return document;
        }

        public TDocument Get(TKey id)
        {
            // Blocks on the async path with no cancellation, so the same view check applies.
            var document = GetAsync(id, CancellationToken.None).AsSync();

            return document;
        }

        public async Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
        {
            var document = await documentTransaction.GetDocumentOrNull<TDocument, TKey>(id, cancellationToken);

            // A null result still goes through the type-level check, so a caller without view
            // rights on the type gets an exception rather than null.
            AssertCanViewDocument(document);

            return document;
        }

        static TDocument? GetDocumentFromCollection(TKey id, IReadOnlyCollection<TDocument> documentCollection)
        {
            var document = documentCollection.SingleOrDefault(document => id.Equals(document.Id) || (document is INamed named && named.Name == id.ToString()));

            // If a document was not found by either ID or Name and the document type implements INamed
            // try and find a document by Name only (ignoring casing).
            document ??= documentCollection
                    .OfType<INamed>()
                    .SingleOrDefault(named => string.Equals(named.Name, id.ToString(), StringComparison.OrdinalIgnoreCase)) as
                    TDocument;

            return document;
        }

        public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(
            IReadOnlyCollection<TKey> ids,
            CancellationToken cancellationToken)
        {
            // Each ID is fetched through `GetOrNullAsync`, so every result gets the same view
            // check. Missing IDs are dropped and order follows `ids`, e.g. [a, b, c] with b absent
            // yields [A, C].
            return await ids.ToAsyncEnumerable()
                  .Select(async (id, ct) => await GetOrNullAsync(id, ct))
                  .Where(d => d is not null)
                  .Select(d => d!)
                  .ToArrayAsync(cancellationToken);
        }

        public TDocument? GetOrNull(TKey id)
        {
            var document = documentTransaction.GetDocumentOrNull<TDocument, TKey>(id, CancellationToken.None).AsSync();

            AssertCanViewDocument(document);

            return document;
        }

        public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
        {
            // Same per-ID lookup as `TryGetManyAsync`, done synchronously.
            return ids
                  .Select(GetOrNull)
                  .Where(d => d is not null)
                  .Select(d => d!)
                  .ToArray();
        }

        async Task<IReadOnlyList<TDocument>> AllAsync(CancellationToken cancellationToken)
        {
            // Loads every document of this type in the transaction; unlike single reads, the
            // type-level check is not called here.
            var documents = await documentTransaction.GetAllDocuments<TDocument, TKey>(cancellationToken);

            if (HasAllPermissions)
            {
                return documents;
            }

            // Filters on the veto result instead of asserting, so listings silently omit documents
            // the caller cannot view.
            return documents.Where(d => !gitAccessChecker.CanView(d).IsVetoed).ToList();
        }

        IReadOnlyList<TDocument> All() => AllAsync(CancellationToken.None).AsSync();

        public async Task Update(TDocument document, CancellationToken cancellationToken)
        {
            // Permission is checked before the write; unlike `Add`, last-modified is not bumped
            // here.
            gitAccessChecker.AssertCanUpdate(document);
            await documentTransaction.UpdateDocument<TDocument, TKey>(document, cancellationToken);
        }

        public async Task Add(TDocument document, CancellationToken cancellationToken)
        {
            if (document is IHaveLastModified haveLastModified)
            {
                // The timestamp is set before the duplicate check, so the passed document is
                // mutated even when `Add` then throws.
                haveLastModified.BumpLastModified(clock.GetUtcTime());
            }

            // Looks up the transaction directly, bypassing view checks, so an existing document
            // the caller cannot see still counts as a duplicate.
            var existingDocument = await documentTransaction.GetDocumentOrNull<TDocument, TKey>(document.Id, cancellationToken);

            if (existingDocument is not null)
            {
                throw new DuplicateIdException();
            }

            gitAccessChecker.AssertCanCreate(document);

            // Create and update share the same write call; `Add` differs only in the checks above.
            await documentTransaction.UpdateDocument<TDocument, TKey>(document, cancellationToken);
        }

        public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
        {
            // The delete check runs before the transaction removes the document.
            gitAccessChecker.AssertCanDelete(document);

            await documentTransaction.RemoveDocument<TDocument, TKey>(document, cancellationToken);
        }

        public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            throw new NotSupportedException();
        }

        public TKey AllocateId() => throw new NotSupportedException();

        /// <summary>
        /// Materialises every visible document on each call, so LINQ applied to the result runs in
        /// memory.
        /// </summary>
        public IQueryable<TDocument> Query() => All().AsQueryable();

        public IOctopusQueryExecutor GetQueryExecutor() => throw new NotImplementedException();

        public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            throw new NotImplementedException();
        }

        /// <summary>
        /// No cache is built; the predicate is ignored and this store is returned.
        /// </summary>
        public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null) => this;

        public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null)
        {
            // Only an impersonated principal with all permissions changes behaviour; any other
            // context leaves this instance as is.
            if (context.Principal.IsImpersonatedUserWithAllPermissions())
            {
                return AsUserWithAllPermissions();
            }

            return this;
        }

        public IOctopusQueryContext GetQueryContext() => throw new NotImplementedException();

        /// <summary>
        /// Builds a fresh instance over the same transaction, clock and checker, so the original
        /// keeps its permission state.
        /// </summary>
        public IDocumentStore<TDocument, TKey> AsUserWithAllPermissions(string? explanation = null) =>
            new GitDocumentStore<TDocument, TKey>(documentTransaction, clock, gitAccessChecker){ HasAllPermissions = true };

        /// <summary>
        /// Dropping scoping is treated the same as elevating to all permissions.
        /// </summary>
        public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null) => AsUserWithAllPermissions();

        public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null) => this;

        public IDocumentStore<TDocument, TKey> AsReadOnly() => this;

        void AssertCanViewDocument(TDocument? document)
        {
            if (HasAllPermissions) return;

            // The type-level check runs first and even for null, so a caller lacking view rights
            // on the type fails before per-document rules apply.
            gitAccessChecker.ThrowIfCannotViewDocumentType();

            if (document is not null)
            {
                gitAccessChecker.AssertCanView(document);
            }
        }
    }
}
