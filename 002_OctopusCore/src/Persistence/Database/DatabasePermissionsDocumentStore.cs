/*
 * Base for document stores that hand out new DatabaseDocumentStore instances whose query executor
 * is adjusted per call, such as rescoped to another query context or with scoping turned off. Each
 * method builds a fresh store over an ExplicitTransactionProvider that wraps the shared
 * queryExecutorProvider with an executor transform, reusing the same clock and logger, so this
 * instance itself is never changed.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Persistence.Database
{
    public abstract class DatabasePermissionsDocumentStore<TDocument, TKey> 
        where TDocument : class, IId<TKey>
    {
        protected readonly IQueryExecutorProvider queryExecutorProvider;
        readonly IClock clock;
        readonly ILogger logger;
        readonly IOctopusQueryContext context;

        protected DatabasePermissionsDocumentStore(
            IQueryExecutorProvider queryExecutorProvider, 
            IClock clock,
            ILogger logger,
            IOctopusQueryContext context)
        {
            this.queryExecutorProvider = queryExecutorProvider;
            this.clock = clock;
            this.logger = logger;
            this.context = context;
        }

        /// <summary>
        /// Every derived store shares these dependencies, and only the executor transform and
        /// context differ, so each call yields an independent store.
        /// </summary>
        IDocumentStore<TDocument, TKey> CreateDocumentStoreWithQueryExecutor(Func<IOctopusQueryExecutor, IOctopusQueryExecutor> factory, IOctopusQueryContext context)
        {
            return new DatabaseDocumentStore<TDocument, TKey>(new ExplicitTransactionProvider(queryExecutorProvider, factory), clock, logger, context);
        }

        public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string explanation = null)
        {
            // The given context is applied twice: to each executor the provider yields, and to the
            // new store itself, so the two agree.
            return CreateDocumentStoreWithQueryExecutor(queryExecutor => queryExecutor.WithQueryContext(context), context);
        }

        /// <summary>
        /// Returns the context from construction, not one passed to WithQueryContext, because that
        /// call only affects the store it returns.
        /// </summary>
        public IOctopusQueryContext GetQueryContext()
        {
            return context;
        }

        public IDocumentStore<TDocument, TKey> WithoutScoping(string explanation = null)
        {
            // The new store keeps this instance's context while its executors drop scoping; the
            // explanation is forwarded to the executor call.
            return CreateDocumentStoreWithQueryExecutor(queryExecutor => queryExecutor.WithoutScoping(explanation), context);
        }

        public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null)
        {
            return CreateDocumentStoreWithQueryExecutor(queryExecutor => queryExecutor, context);
        }
    }
}
