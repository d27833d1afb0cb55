/*
 * Builds a Polly policy that retries async work when a DbUpdateException's inner message names one
 * unique constraint, waiting a fixed 45 ms between at most five retries and reporting each retry
 * to a caller-supplied callback.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Polly;
using Polly.Retry;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public class DeploymentTargetTagRetryPolicy
    {
        static readonly int RetryCount = 5;
        static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(45);
        
        static PolicyBuilder BasePolicy()
        {
            // A null inner exception yields false, so such exceptions, like other
            // DbUpdateExceptions, are not retried and propagate at once.
            return Polly.Policy.Handle<DbUpdateException>(ex => ex.InnerException?.Message.Contains("UQ_DeploymentTargetTag_Slug_SpaceId") ?? false);
        }

        public static AsyncRetryPolicy CreateAsync(Action<Exception, int> onRetry)
        {
            // The callback receives the exception and the retry number, counting from 1; the delay
            // and context are dropped.
            return BasePolicy().WaitAndRetryAsync(RetryCount, _ => RetryDelay, (outcome, timespan, i, ctx) => onRetry(outcome, i));
        }
    }
}
