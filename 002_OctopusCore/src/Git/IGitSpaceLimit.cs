using System;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp.Handlers;

namespace Octopus.Core.Git;

/// <summary>
/// Wraps Git operations so they run against the space's storage limit.
/// </summary>
public interface IGitSpaceLimit
{
    /// <summary>
    /// The callback receives a transfer progress handler from LibGit2Sharp, which is where the
    /// limit can be enforced mid-transfer.
    /// </summary>
    void DoOperationWithProgressHandler(Action<TransferProgressHandler> operation,
        Func<Task>? onUserCancelledOperation = null);

    /// <summary>
    /// Do an git operation allowing for a post check to prevent breach of the space limit.
    /// </summary>
    /// <param name="operation">Operation to perform</param>
    /// <param name="onPostFailure">On post failure action</param>
    Task<T> DoOperationWithPostCheck<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken,
        Func<Task>? onPostFailure = null);
}
