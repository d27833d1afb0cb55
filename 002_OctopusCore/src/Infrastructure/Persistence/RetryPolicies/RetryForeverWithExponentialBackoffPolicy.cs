/*
 * Retries an action on any exception, with no retry limit. It waits between attempts by an
 * exponential backoff and logs each failure with its attempt number and the delay before the next
 * try. The loop stops when the action succeeds or the cancellation token ends it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Util;
using Polly;
using Serilog;

namespace Octopus.Core.Infrastructure.Persistence.RetryPolicies
{
    public class RetryForeverWithExponentialBackoffPolicy : IBackoffPolicy
    {
        private readonly ILogger logger;
        private readonly ExponentialBackoff backoff = new(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(30), 2, onlyApplyMaximumDelayOnceMaxValueReached: true);

        public RetryForeverWithExponentialBackoffPolicy(
            ILogger logger)
        {
            this.logger = logger;
        }

        public async Task Execute(Func<CancellationToken, Task> action, string failedMessage, CancellationToken cancellationToken)
        {
            // Polly numbers retries from 1 and the backoff is asked for index i - 1, so the first
            // retry uses index 0.
            await Policy.Handle<Exception>()
                .WaitAndRetryForeverAsync(i => backoff.Get(i - 1), (ex, retryAttempt, delay) => { logger.Error(ex, "{FailedMessage}, attempt {RetryAttempt}. Trying again after {Delay}...", failedMessage, retryAttempt, delay); })
                .ExecuteAsync(action, cancellationToken);
        }
    }
}
