/*
 * Builds a Polly policy that retries an operation up to 10 times after ObjectDisposedException,
 * IOException or TimeoutException, logging each retry under the given operation name. The delay is
 * (retry − 1) seconds: the first retry is immediate, the tenth waits 9 seconds, totalling 45
 * seconds.
 */
using System;
using System.IO;
using Octopus.Core.Util;
using Polly;
using Polly.Retry;
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public static class ServerLogStorageRetryPolicy
    {
        public static RetryPolicy Create(ILogger logger, string operation) =>
            Policy.Handle<ObjectDisposedException>()
                .Or<IOException>()
                .Or<TimeoutException>()
                .WaitAndRetry(
                    retryCount: 10,
                    sleepDurationProvider: retry => TimeSpan.FromSeconds(retry - 1),
                    onRetry: RetryPolicyHelpers.LogRetry(logger, operation));
    }
}
