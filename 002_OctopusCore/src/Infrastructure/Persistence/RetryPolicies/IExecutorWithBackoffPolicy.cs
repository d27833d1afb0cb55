/*
 * Runs an async action repeatedly under a backoff policy, with a message to use on failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Persistence.RetryPolicies
{
    public interface IExecutorWithBackoffPolicy
    {
        Task ExecuteRepeatedly(Func<CancellationToken, Task> action, string failedMessage, CancellationToken cancellationToken);
    }
}
