/*
 * Builds Polly policies that react only to EF Core DbUpdateConcurrencyException. The finite
 * policies retry five times, 45 ms apart, in sync or async form, optionally reporting each
 * exception and attempt number.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Polly;
using Polly.Retry;

namespace Octopus.Core.Model.ServerTasks;

public static class ServerTaskConflictRetryPolicy
{
    static readonly int RetryCount = 5;
    static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(45);

    static PolicyBuilder BasePolicy() => Policy.Handle<DbUpdateConcurrencyException>();

    public static RetryPolicy Create() => BasePolicy().WaitAndRetry(RetryCount, _ => RetryDelay);

    public static AsyncRetryPolicy CreateAsync() => BasePolicy().WaitAndRetryAsync(RetryCount, _ => RetryDelay);

    public static AsyncRetryPolicy CreateAsync(Action<Exception, int> onRetry) =>
        BasePolicy().WaitAndRetryAsync(
            RetryCount,
            _ => RetryDelay,
            (exception, _, attempt, _) => onRetry(exception, attempt));

    /// <summary>
    /// Has no delay and no retry limit, so a conflict that never clears keeps the caller retrying.
    /// </summary>
    public static AsyncRetryPolicy CreateForever(Action<Exception, int> onRetry) =>
        BasePolicy().RetryForeverAsync(onRetry);
}
