/*
 * Runs an async action under a backoff policy, with a message to use on failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Persistence.RetryPolicies
{
    public interface IBackoffPolicy
    {
        Task Execute(Func<CancellationToken, Task> action, string failedMessage, CancellationToken cancellationToken);
    }
}
