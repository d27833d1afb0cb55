/*
 * Provides the queryable surface for the in-memory table cache. The first constructor creates a
 * root whose expression is a constant of itself, and each further LINQ operator yields a new
 * instance that shares the provider and carries the composed expression. Enumeration, synchronous
 * or asynchronous, hands that expression to the provider, which loads the documents and runs the
 * query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class FullTableCacheQueryable<TDocument, TKey, TElement> : IOrderedQueryable<TElement>, IAsyncEnumerable<TElement>
        where TDocument : class, ICanBeFullTableCached<TKey>
    {
        private readonly FullTableCacheQueryProvider<TDocument, TKey> provider;

        public FullTableCacheQueryable(FullTableCacheQueryProvider<TDocument, TKey> provider)
        {
            this.provider = provider;
            // This constant is what the provider's Rewriter looks for and replaces with the loaded
            // documents.
            Expression = Expression.Constant(this);
        }

        public FullTableCacheQueryable(FullTableCacheQueryProvider<TDocument, TKey> provider, Expression expression)
        {
            this.provider = provider;
            Expression = expression;
        }

        public Type ElementType => typeof(TElement);
        public Expression Expression { get; }
        public IQueryProvider Provider => provider;

        public IEnumerator<TElement> GetEnumerator()
        {
            return Provider.Execute<IEnumerable<TElement>>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public async IAsyncEnumerator<TElement> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            // The whole result is materialized before the first item is yielded. The token reaches
            // the load and the continuation, not the loop below.
            var enumerable = await provider.ExecuteAsync<Task<IEnumerable<TElement>>>(Expression, cancellationToken);
            using var enumerator = enumerable.GetEnumerator();

            while (enumerator.MoveNext())
            {
                yield return enumerator.Current;
            }
        }
    }
}
