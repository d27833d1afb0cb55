/*
 * Keeps running an action through the backoff policy until the token is cancelled. When a run
 * completes normally, the action starts again. Cancellation exceptions are swallowed so the loop
 * can re-check the token, and any other exception escapes to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Persistence.RetryPolicies
{
    public class ExecutorWithBackoffPolicy : IExecutorWithBackoffPolicy
    {
        private readonly IBackoffPolicy backoffPolicy;

        public ExecutorWithBackoffPolicy(
            IBackoffPolicy backoffPolicy)
        {
            this.backoffPolicy = backoffPolicy;
        }

        public async Task ExecuteRepeatedly(Func<CancellationToken, Task> action, string failedMessage, CancellationToken cancellationToken)
        {
            // The token is checked only between runs, so a run in progress finishes or fails
            // before the loop ends.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await backoffPolicy.Execute(action, failedMessage, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Lets just keep waiting until the token is cancelled
                }
            }
        }
    }
}
