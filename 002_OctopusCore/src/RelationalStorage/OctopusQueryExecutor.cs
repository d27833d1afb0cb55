/*
 * Wraps an Entity Framework Core context so that reads and writes of persisted documents pass
 * through per-type access checks. Every check gets its access checker by calling the resolver
 * factory with this executor. Query and QueryFromSql add the checker's filter expression as a
 * Where clause unless scoping is switched off, and that flag affects only those two methods. Loads
 * first check that the document type can be viewed in some partition, then check each loaded
 * document. Inserts, updates and deletes assert permission on the document's runtime type before
 * staging the change in the shared context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Spaces;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// Instances are immutable. WithoutScoping and WithQueryContext return new executors that reuse
    /// the same context, ID allocator and resolver factory, so changes staged through any of them
    /// end up in one change tracker.
    /// </summary>
    public class OctopusQueryExecutor : IOctopusQueryExecutor
    {
        private readonly OctopusDbContext dbContext;
        private readonly IIdAllocator idAllocator;
        private readonly IAccessCheckerResolver.Factory accessCheckerResolverFactory;
        /// <summary>
        /// When true, Query and QueryFromSql return rows with no access predicate, but the load and
        /// write methods still run their access assertions.
        /// </summary>
        private readonly bool ignoreScoping;

        /// <summary>
        /// Scoping is on unless the caller passes true; the public copy methods below are the other
        /// way to change it.
        /// </summary>
        protected OctopusQueryExecutor(
            OctopusDbContext dbContext,
            IIdAllocator idAllocator,
            IAccessCheckerResolver.Factory accessCheckerResolverFactory,
            IOctopusQueryContext octopusQueryContext,
            bool ignoreScoping = false)
        {
            this.dbContext = dbContext;
            this.idAllocator = idAllocator;
            this.accessCheckerResolverFactory = accessCheckerResolverFactory;
            QueryContext = octopusQueryContext;
            this.ignoreScoping = ignoreScoping;
        }

        public IOctopusQueryContext QueryContext { get; }

        public OctopusDbContext DbContext => dbContext;

        public IOctopusQueryExecutor WithoutScoping(string? explanation = null)
        {
            return new OctopusQueryExecutor(dbContext, idAllocator, accessCheckerResolverFactory, QueryContext, true);
        }

        public IAccessChecker<TDocument> GetAccessChecker<TDocument>() where TDocument : class
        {
            // A resolver is built from this executor on each call, so a copy made by
            // WithQueryContext resolves its checkers with itself rather than with the instance it
            // was copied from.
            return accessCheckerResolverFactory(this).Resolve<TDocument>();
        }

        public IOctopusQueryExecutor WithQueryContext(IOctopusQueryContext queryContext)
        {
            return new OctopusQueryExecutor(dbContext, idAllocator, accessCheckerResolverFactory, queryContext, ignoreScoping);
        }

        public IQueryable<TDocument> Query<TDocument>() where TDocument : class, ICanBePersisted
        {
            var queryable = dbContext.Set<TDocument>()
                .AsQueryable()
                .UseQuerySplittingBehaviorForAggregate();

            if (!ignoreScoping)
            {
                // The type check requires an EF-backed set or query before the access predicate is
                // composed into it. Any other queryable throws NotSupportedException instead of
                // being returned unfiltered.
                if (queryable is not (InternalDbSet<TDocument> or EntityQueryable<TDocument>))
                {
                    throw new NotSupportedException($"The queryable type {queryable.GetType().Name} is not supported");
                }

                queryable = ExpressionQueryRestriction(queryable);
            }

            return queryable;
        }

        public IQueryable<TDocument> QueryFromSql<TDocument>(FormattableString sql) where TDocument : class, ICanBePersisted
        {
            var queryable = dbContext.Set<TDocument>()
                .FromSql(sql)
                .UseQuerySplittingBehaviorForAggregate();

            // Unlike Query, this check runs even when scoping is off, so raw SQL is only accepted
            // for EF-persisted types.
            if (queryable is not (InternalDbSet<TDocument> or EntityQueryable<TDocument>))
            {
                throw new NotSupportedException("QueryFromSql is only supported for Entity Framework persisted types");
            }

            return ignoreScoping ? queryable : ExpressionQueryRestriction(queryable);
        }

        private IQueryable<TDocument> ExpressionQueryRestriction<TDocument>(IQueryable<TDocument> queryable) where TDocument : class, ICanBePersisted
        {
            // The checker supplies an expression tree rather than a delegate, so Queryable.Where
            // lets the provider translate the filter into the SQL instead of running it over
            // loaded rows.
            Expression<Func<TDocument, bool>> predicate = GetAccessChecker<TDocument>().GetQueryFilterExpression();

            return queryable.Where(predicate);
        }

        public TDocument? Load<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>
        {
            // The type-level check runs before the lookup, so a caller who can view the type in no
            // partition gets an access exception even for ids that do not exist.
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();

            var result = dbContext.Set<TDocument>().FindAggregate(id);

            // A missing record returns null without any per-document check.
            if (result == null)
                return default;

            AssertLoadedResultCanBeViewed(result);
            return result;
        }

        public async Task<TDocument?> LoadAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();

            var result = await dbContext.Set<TDocument>()
                .FindAggregateAsync(id, cancellationToken);

            if (result == null)
                return default;

            AssertLoadedResultCanBeViewed(result);
            return result;
        }

        public List<TDocument> LoadMany<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey>
        {
            // Unlike the single-document loads, this returns an empty list without querying when
            // no partition allows viewing, and drops documents that fail CanView instead of
            // throwing. With strict assertions on, GetPartitionsWithViewAccess may throw first.
            var partitions = GetPartitionsWithViewAccess<TDocument>();
            if (partitions.None())
                return [];

            var results = dbContext.Set<TDocument>()
                .FindMany(ids.AsReadOnly());

            // FilterLoadedResults is lazy; ToList runs the CanView check for each document here.
            return FilterLoadedResults(results).ToList();
        }

        public List<TDocument> LoadMany<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey>
        {
            return LoadMany<TDocument, TKey>(ids.AsEnumerable());
        }

        public async Task<List<TDocument>> LoadManyAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            var partitions = GetPartitionsWithViewAccess<TDocument>();
            if (partitions.None())
                return [];

            var results = await dbContext.Set<TDocument>()
                .FindManyAsync(ids.AsReadOnly(), cancellationToken);

            return FilterLoadedResults(results).ToList();
        }

        public TDocument LoadRequired<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>
        {
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();

            var result = dbContext.Set<TDocument>().FindAggregateRequired(id);
            AssertLoadedResultCanBeViewed(result);
            return result;
        }

        public async Task<TDocument> LoadRequiredAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();

            var result = await dbContext.Set<TDocument>().FindAggregateRequiredAsync(id, cancellationToken);

            AssertLoadedResultCanBeViewed(result);
            return result;
        }

        public List<TDocument> LoadManyRequired<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey>
        {
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();

            // Null ids are removed before the lookup. Each document found is then asserted, so a
            // single unviewable document fails the whole call rather than being filtered out as in
            // LoadMany.
            var result = dbContext.Set<TDocument>()
                .FindManyRequired(ids.Where(i => i != null).AsReadOnly());

            result.ForEach(AssertLoadedResultCanBeViewed);
            return result;
        }

        public List<TDocument> LoadManyRequired<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey>
        {
            return LoadManyRequired<TDocument, TKey>(ids.AsEnumerable());
        }

        public async Task<List<TDocument>> LoadManyRequiredAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();

            var result = await dbContext.Set<TDocument>()
                .FindManyRequiredAsync(ids.Where(i => i != null).AsReadOnly(), cancellationToken);

            result.ForEach(AssertLoadedResultCanBeViewed);
            return result;
        }

        public void Insert<TDocument>(TDocument instance) where TDocument : class, ICanBePersisted
        {
            // Casting to dynamic binds AssertCanCreate at run time, so TDocument is inferred from
            // the instance's concrete type. For example, a subclass instance passed in as its base
            // type is checked with the subclass's checker.
            AssertCanCreate((dynamic)instance);
            dbContext.Set<TDocument>().Add(instance);
        }

        public async Task InsertAsync<TDocument>(TDocument instance,
            CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
        {
            AssertCanCreate((dynamic)instance);
            await dbContext.Set<TDocument>().AddAsync(instance, cancellationToken);
        }

        public void InsertMany<TDocument>(IReadOnlyCollection<TDocument> instances) where TDocument : class, ICanBePersisted
        {
            // All instances are checked before AddRange, so one failed assertion leaves none of
            // the batch staged.
            instances.ForEach(i => AssertCanCreate((dynamic)i));
            dbContext.Set<TDocument>().AddRange(instances);
        }

        public async Task InsertManyAsync<TDocument>(IReadOnlyCollection<TDocument> instances, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
        {
            instances.ForEach(i => AssertCanCreate((dynamic)i));
            await dbContext.Set<TDocument>().AddRangeAsync(instances, cancellationToken);
        }

        public void Update<TDocument>(TDocument instance) where TDocument : class, ICanBePersisted
        {
            // Update permission is checked on the runtime type before Update marks the entity as
            // modified in the context.
            AssertCanUpdate((dynamic)instance);
            dbContext.Set<TDocument>().Update(instance);
        }

        public Task UpdateAsync<TDocument>(TDocument instance, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
        {
            // EF Core only marks the entity modified here; nothing is written until the context saves.
            Update(instance);
            return Task.CompletedTask;
        }

        public void Delete<TDocument>(TDocument document) where TDocument : class, ICanBePersisted
        {
            // The instance is checked for delete permission as given. It is not reloaded, so
            // unlike the id overload no view assertion runs here.
            AssertCanDelete((dynamic)document);
            dbContext.Set<TDocument>().Remove(document);
        }

        public void Delete<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>
        {
            // Loading first enforces view access and throws when the record does not exist; the
            // delete check then runs against the loaded document.
            var document = LoadRequired<TDocument, TKey>(id);
            AssertCanDelete((dynamic)document);
            dbContext.Set<TDocument>().Remove(document);
        }

        public async Task DeleteAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            // Same order as the synchronous overload: the required load asserts existence and view
            // access before the delete check runs.
            var document = await LoadRequiredAsync<TDocument, TKey>(id, cancellationToken);
            AssertCanDelete((dynamic)document);
            dbContext.Set<TDocument>().Remove(document);
        }

        public TKey AllocateId<TDocument, TKey>() where TDocument : class, IId<TKey>
        {
            return idAllocator.AllocateId<TDocument, TKey>();
        }

        public async ValueTask<TKey> AllocateIdAsync<TKey>(Type documentType, CancellationToken cancellationToken)
        {
            // The allocator is asked for a key of typeof(TKey) and its result is cast back. If the
            // returned object is not a TKey, the cast throws InvalidCastException.
            return (TKey)await idAllocator.AllocateIdAsync(documentType, typeof(TKey), cancellationToken);
        }

        public async ValueTask<TKey> AllocateIdAsync<TDocument, TKey>(CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            return await idAllocator.AllocateIdAsync<TDocument, TKey>(cancellationToken);
        }

        public async Task<TDocument?> GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
        {
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();
            // The change-tracker lookup below is synchronous; awaiting a completed task does not
            // yield.
            await Task.CompletedTask;
            // The original values come from the change tracker, not the database. A null result
            // returns null without a per-document view check.
            var unmodifiedDocument = dbContext.ChangeTracker.GetOriginalUnmodifiedObject(document);
            if (unmodifiedDocument == null)
                return default;

            AssertLoadedResultCanBeViewed(unmodifiedDocument);
            return unmodifiedDocument;
        }

        public TDocument? GetUnmodifiedOriginalDocument<TDocument, TKey>(TDocument document) where TDocument : class, IId<TKey>
        {
            AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>();

            var unmodifiedDocument = dbContext.ChangeTracker.GetOriginalUnmodifiedObject(document);
            if (unmodifiedDocument == null)
                return default;

            AssertLoadedResultCanBeViewed(unmodifiedDocument);
            return unmodifiedDocument;
        }

        /// <summary>
        /// These helpers are reached through dynamic dispatch, so their type parameter is the
        /// document's runtime type, not the caller's static type.
        /// </summary>
        void AssertCanDelete<TDocument>(TDocument instance) where TDocument : class
        {
            GetAccessChecker<TDocument>().AssertCanDelete(instance);
        }

        void AssertCanCreate<TDocument>(TDocument instance) where TDocument : class
        {
            GetAccessChecker<TDocument>().AssertCanCreate(instance);
        }

        void AssertCanUpdate<TDocument>(TDocument instance) where TDocument : class
        {
            GetAccessChecker<TDocument>().AssertCanUpdate(instance);
        }

        IEnumerable<TDocument> FilterLoadedResults<TDocument>(IEnumerable<TDocument> documents) where TDocument : class
        {
            return documents.Where(IncludeInLoadedResults);
        }

        /// <summary>
        /// Uses the non-throwing CanView result, so LoadMany can skip a document instead of
        /// aborting.
        /// </summary>
        bool IncludeInLoadedResults<TDocument>(TDocument document) where TDocument : class
        {
            return GetAccessChecker<TDocument>().CanView(document).IsAllowed;
        }

        void AssertLoadedResultCanBeViewed<TDocument>(TDocument document) where TDocument : class
        {
            GetAccessChecker<TDocument>().AssertCanView(document);
        }

        void AssertCanViewDocumentTypeInAnyPartition<TDocument, TKey>() where TDocument : class, IId<TKey>
        {
            // The method passes when at least one partition result is not vetoed. With results
            // [(A, Vetoed), (B, Allowed)] it returns; with [(A, Vetoed), (B, Vetoed)] it throws
            // using A's result, the first in order.
            var resultsForTypes = GetAccessChecker<TDocument>().CanViewDocumentType().ToArray();
            if (resultsForTypes.All(r => r.Item2.IsVetoed))
                throw new UserDoesNotHaveAccessException(resultsForTypes.Select(r => r.Item2).First());
        }

        ISpacePartition[] GetPartitionsWithViewAccess<TDocument>() where TDocument : class, ICanBePersisted
        {
            // Keeps the partitions whose result is allowed. For [(A, Allowed), (B, Vetoed)] it
            // returns [A]; for [(A, Vetoed)] it returns an empty array, which throws only when the
            // query context asks for strict assertions.
            var resultsForTypes = GetAccessChecker<TDocument>().CanViewDocumentType().ToArray();
            var partitions = resultsForTypes.Where(r => r.Item2.IsAllowed)
                .Select(r => r.Item1)
                .ToArray();

            // If there were grants to see the document type, but no access partitions, throw the "non-partitioned" error
            if (QueryContext.StrictAssertionsForQueries && resultsForTypes.Any() && partitions.None())
                throw new UserDoesNotHaveAccessException(resultsForTypes.First(r => r.Item2.IsVetoed).Item2);

            return partitions;
        }

        IEnumerable<ISpacePartition> GetPartitionsWithDeleteAccess<TDocument>() where TDocument : class
        {
            // Same shape as the view version, but using delete results. Here strict mode throws
            // whenever no partition allows deletion, without the check that any results exist,
            // using the first vetoed result as the reason.
            var resultsForTypes = GetAccessChecker<TDocument>().CanDeleteDocumentType().ToArray();
            var partitions = resultsForTypes.Where(r => r.Item2.IsAllowed)
                .Select(r => r.Item1)
                .ToArray();

            if (QueryContext.StrictAssertionsForQueries && partitions.None())
                throw new UserDoesNotHaveAccessException(resultsForTypes.First(r => r.Item2.IsVetoed).Item2);

            return partitions;
        }
    }
}
