/*
 * Attaches handlers to a retry policy's Retrying event and returns the same policy, so the calls
 * can be chained. A null policy or RetryPolicy.NoRetry is returned without any handler added.
 */
using System.Threading;
using Nevermore.Transient;
using Octopus.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Core.Extensions
{
    public static class RetryPolicyExtensions
    {
        public static RetryPolicy WithCancellation(this RetryPolicy policy, CancellationToken token)
        {
            if (policy == null || policy == RetryPolicy.NoRetry)
                return policy;

            // Before each retry the token is checked; if it has been cancelled,
            // ThrowIfCancellationRequested throws OperationCanceledException from inside the
            // handler.
            policy.Retrying += (sender, args) => { token.ThrowIfCancellationRequested(); };
            return policy;
        }

        public static RetryPolicy LoggingRetriesTo(this RetryPolicy policy, ILog log, string operation)
        {
            if (policy == null || policy == RetryPolicy.NoRetry)
                return policy;

            // Each retry logs one Info line with the operation, the retry count and the delay,
            // then the last exception's full text at Verbose level.
            policy.Retrying += (sender, args) =>
            {
                log.Info(string.Format("{0} attempt #{1} faulted, retrying in {2}",
                    operation, args.CurrentRetryCount, args.Delay));
                log.Verbose(args.LastException.PrettyPrint());
            };
            return policy;
        }
    }
}
