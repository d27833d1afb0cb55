/*
 * Wraps a relational transaction so the base slug query-executor decorator handles its queries,
 * while disposal and both commit methods pass straight through to the wrapped transaction.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence.Slugs.Providers;
using Octopus.Core.RelationalStorage;


namespace Octopus.Core.Persistence.Database.SlugDecorators
{
    public class SlugRelationalTransactionDecorator : SlugQueryExecutorDecorator, IOctopusRelationalTransaction
    {
        /// <summary>
        /// The same object is handed to the base constructor; keeping it here under its transaction
        /// type lets Dispose and the commit methods reach it.
        /// </summary>
        readonly IOctopusRelationalTransaction inner;

        public SlugRelationalTransactionDecorator(IOctopusRelationalTransaction inner, IDocumentSlugSetterFactory documentSlugSetterFactory) : base(inner, documentSlugSetterFactory)
        {
            this.inner = inner;
        }

        public void Dispose()
        {
            inner.Dispose();
        }

        public void Commit()
        {
            inner.Commit();
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            await inner.CommitAsync(cancellationToken);
        }
    }
}
