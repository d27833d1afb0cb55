/*
 * Runs work that receives a batch size. A predicate decides which exceptions are retried, and the
 * caller gives a default batch size and a delay to apply after errors. The overloads cover work
 * with and without a result.
 */
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Octopus.Core.Infrastructure.Persistence.RetryPolicies
{
    public interface IBatchRetryPolicy
    {
        Task<T> Run<T>(Func<int, CancellationToken, Task<T>> toRun, Func<Exception, bool> isRetryError, int defaultBatchSize, TimeSpan errorDelay, CancellationToken cancellationToken);

        Task Run(Func<int, CancellationToken, Task> toRun, Func<Exception, bool> isRetryError, int defaultBatchSize, TimeSpan errorDelay, CancellationToken cancellationToken);
    }
}
