using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Deletion
{
    /// <summary>
    /// Thin wrapper around <see cref="IDocumentStore{TModel, TId}"/> which performs a veto check
    /// before attempting any deletion.
    /// </summary>
    public class VetoDocumentStoreDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey>, IReadOnlyDocumentStore<TDocument, TKey>
        where TDocument : class, IId<TKey>
    {
        private readonly IDocumentStore<TDocument, TKey> inner;
        private readonly IDocumentDeletionVetoCheck<TDocument, TKey> vetoCheck;

        public VetoDocumentStoreDecorator(IDocumentStore<TDocument, TKey> inner, IDocumentDeletionVetoCheck<TDocument, TKey> vetoCheck)
        {
            this.inner = inner;
            this.vetoCheck = vetoCheck;
        }

        public async Task Add(TDocument document, CancellationToken cancellationToken)
        {
            await inner.Add(document, cancellationToken);
        }

        public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
        {
            return await inner.GetAsync(id, cancellationToken);
        }

        public async Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
        {
            return await inner.GetOrNullAsync(id, cancellationToken);
        }

        public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken)
        {
            return await inner.TryGetManyAsync(ids, cancellationToken);
        }

        public async Task Update(TDocument document, CancellationToken cancellationToken)
        {
            await inner.Update(document, cancellationToken);
        }

        public TDocument Get(TKey id)
        {
            return inner.Get(id);
        }

        public TDocument GetOrNull(TKey id)
        {
            return inner.GetOrNull(id);
        }

        public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
        {
            return inner.TryGetMany(ids);
        }

        public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
        {
            if (enforceVetoRules)
                await vetoCheck.EnsureCanBeDeleted(document, cancellationToken);

            await inner.Remove(document, cancellationToken, enforceVetoRules);
        }

        public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken)
        {
            return await inner.AllocateId(cancellationToken);
        }

        public IQueryable<TDocument> Query()
        {
            return inner.Query();
        }

        public IOctopusQueryExecutor GetQueryExecutor()
        {
            return inner.GetQueryExecutor();
        }

        public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
        {
            return await inner.GetQueryExecutorAsync(cancellationToken);
        }

        public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, 
#if !NETSTANDARD2_0
            Func<TDocument, bool>? predicate = null
#endif
)
        {
            return new VetoDocumentStoreDecorator<TDocument, TKey>(inner.WithFullTableCache(explanation
#if !NETSTANDARD2_0
                , predicate
#endif
                ), vetoCheck);
        }

        public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null)
        {
            return new VetoDocumentStoreDecorator<TDocument, TKey>(inner.WithQueryContext(context, explanation), vetoCheck);
        }

        public IOctopusQueryContext GetQueryContext()
        {
            return inner.GetQueryContext();
        }

        public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null)
        {
            return new VetoDocumentStoreDecorator<TDocument, TKey>(inner.WithoutScoping(explanation), vetoCheck);
        }

        public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null)
        {
            return new VetoDocumentStoreDecorator<TDocument, TKey>(inner.WithoutAuditing(explanation), vetoCheck);
        }

        public IDocumentStore<TDocument, TKey> AsReadOnly()
        {
            return inner.AsReadOnly();
        }
    }
}
