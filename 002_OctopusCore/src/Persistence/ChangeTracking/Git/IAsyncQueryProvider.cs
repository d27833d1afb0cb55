/*
 * Adds asynchronous execution to IQueryProvider. ExecuteAsync yields one result for an expression
 * tree, while StreamAsync yields the results as an async sequence.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Octopus.Core.Persistence.ChangeTracking.Git;

public interface IAsyncQueryProvider : IQueryProvider
{
    Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken);
    IAsyncEnumerable<TResult> StreamAsync<TResult>(Expression expression, CancellationToken cancellationToken);
}
