/*
 * Decorates another query executor provider by passing each executor it returns through a
 * caller-supplied function. Callers receive that function's result instead of the raw executor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database
{
    public class ExplicitTransactionProvider : IQueryExecutorProvider
    {
        private readonly IQueryExecutorProvider queryExecutorProvider;
        /// <summary>
        /// Called on every Get and GetAsync with the inner executor. Its return value is what
        /// callers receive.
        /// </summary>
        private readonly Func<IOctopusQueryExecutor, IOctopusQueryExecutor> factory;

        public ExplicitTransactionProvider(IQueryExecutorProvider queryExecutorProvider,
            Func<IOctopusQueryExecutor, IOctopusQueryExecutor> factory)
        {
            this.queryExecutorProvider = queryExecutorProvider;
            this.factory = factory;
        }

        public IOctopusQueryExecutor Get()
        {
            return factory(queryExecutorProvider.Get());
        }

        public async Task<IOctopusQueryExecutor> GetAsync(CancellationToken cancellationToken)
        {
            // The async path awaits the inner provider first, then applies the same function.
            return factory(await queryExecutorProvider.GetAsync(cancellationToken));
        }
    }
}
