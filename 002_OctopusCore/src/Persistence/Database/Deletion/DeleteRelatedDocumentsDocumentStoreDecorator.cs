/*
 * Wraps another document store so that removing a document first clears the documents related to
 * it. Every other read, write, id and query call passes straight to the wrapped store. Remove asks
 * the delete-related-documents command to act through a query executor taken from the wrapped
 * store, and only then removes the document itself. The methods that derive a new store with a
 * full table cache, a query context, no scoping or no auditing wrap that derived store in this
 * decorator again with the same command. Stores built from this one therefore keep the
 * related-document step on removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class DeleteRelatedDocumentsDocumentStoreDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey>
        where TDocument : class, IId<TKey>
    {
        /// <summary>
        /// The store that does the real persistence; every member of this class ends in a call to
        /// it.
        /// </summary>
        readonly IDocumentStore<TDocument, TKey> inner;
        /// <summary>
        /// Handed on unchanged to each re-wrapped store created by the With methods below, so they
        /// clear related documents the same way.
        /// </summary>
        readonly IDeleteRelatedDocumentsCommand deleteRelatedDocumentsCommand;

        public DeleteRelatedDocumentsDocumentStoreDecorator(IDocumentStore<TDocument, TKey> inner, IDeleteRelatedDocumentsCommand deleteRelatedDocumentsCommand)
        {
            this.inner = inner;
            this.deleteRelatedDocumentsCommand = deleteRelatedDocumentsCommand;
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

        /// <summary>
        /// The related-document step and the removal are two separate awaited calls. If the first
        /// throws, the second never runs and the document itself is not removed. enforceVetoRules
        /// is passed only to the wrapped store's Remove, not to the related-document step.
        /// </summary>
        public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
        {
            // The executor comes from this decorator's GetQueryExecutor, which returns whatever
            // the wrapped store hands out, so the related deletion runs against the same
            // underlying store.
            await deleteRelatedDocumentsCommand.Delete<TDocument, TKey>(document, GetQueryExecutor(), cancellationToken);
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

        public IDocumentStore<TDocument, TKey> WithFullTableCache(string explanation = null, Func<TDocument, bool> predicate = null)
        {
            // Re-wraps the cached store rather than returning it directly; returning it bare would
            // let removals through the cached store skip clearing related documents.
            return new DeleteRelatedDocumentsDocumentStoreDecorator<TDocument, TKey>(inner.WithFullTableCache(explanation, predicate), deleteRelatedDocumentsCommand);
        }

        public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string explanation = null)
        {
            return new DeleteRelatedDocumentsDocumentStoreDecorator<TDocument, TKey>(inner.WithQueryContext(context, explanation), deleteRelatedDocumentsCommand);
        }

        public IOctopusQueryContext GetQueryContext()
        {
            return inner.GetQueryContext();
        }

        public IDocumentStore<TDocument, TKey> WithoutScoping(string explanation = null)
        {
            return new DeleteRelatedDocumentsDocumentStoreDecorator<TDocument, TKey>(inner.WithoutScoping(explanation), deleteRelatedDocumentsCommand);
        }

        public IDocumentStore<TDocument, TKey> WithoutAuditing(string explanation = null)
        {
            return new DeleteRelatedDocumentsDocumentStoreDecorator<TDocument, TKey>(inner.WithoutAuditing(explanation), deleteRelatedDocumentsCommand);
        }

        public IDocumentStore<TDocument, TKey> AsReadOnly()
        {
            return inner.AsReadOnly();
        }
        
    }
}
