/*
 * Runs a batch operation and retries when the caller classifies an error as retryable. Before each
 * retry it halves the batch size and waits for the error delay. The generic Run drives the loop;
 * the non-generic overload wraps its action to return null and delegates to it. Errors that are
 * not classified as retryable escape on the first attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Persistence.RetryPolicies;

/// <summary>
/// Retry policy which halves the batch size to execute between attempts
/// This is useful to reduce deadlock contention, as we work our way in from really large batches
/// </summary>
public class HalfLifeBatchRetryPolicy : IBatchRetryPolicy
{
    public async Task<T> Run<T>(Func<int, CancellationToken, Task<T>> toRun, Func<Exception, bool> isRetryError, int defaultBatchSize, TimeSpan errorDelay, CancellationToken cancellationToken)
    {
        if (defaultBatchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(defaultBatchSize), "Batch size must be at least 1 or higher");
        }
        var currentBatchSize = defaultBatchSize;
        while (true)
        {
            // The token is checked before every attempt, so cancellation stops the retries even
            // after a delay has already completed.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await toRun(currentBatchSize, cancellationToken);
            }
            catch (Exception e) when (isRetryError(e))
            {
                // A retryable failure at size 1 cannot shrink further, so it is rethrown. Sizes
                // shrink by integer division, for example 100, 50, 25, 12, 6, 3, 1, which gives at
                // most seven attempts from 100 before the error escapes.
                if (currentBatchSize == 1)
                {
                    throw;
                }

                currentBatchSize = Math.Max(1, currentBatchSize / 2);
                await Task.Delay(errorDelay, cancellationToken);
            }
        }
    }

    public async Task Run(Func<int, CancellationToken, Task> toRun, Func<Exception, bool> isRetryError, int defaultBatchSize, TimeSpan errorDelay, CancellationToken cancellationToken)
    {
        await Run<object?>(async (batchSize, cts) =>
        {
            await toRun(batchSize, cts);
            return null;
        }, isRetryError, defaultBatchSize, errorDelay, cancellationToken);
    }
}
