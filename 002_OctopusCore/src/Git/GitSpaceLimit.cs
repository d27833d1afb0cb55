using LibGit2Sharp.Handlers;
using LibGit2Sharp.Handlers;
using Octopus.Core.Configuration;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Git.Repositories;
using Octopus.Shared.Util;

namespace Octopus.Core.Git;

/// <summary>
/// Helps make sure that git operations don't go over the allowed size limit - alternatively, if the current usage is already over the threshold then a new operation will not be permitted
/// </summary>
public class GitSpaceLimit : IGitSpaceLimit
{
    private readonly IGitCacheConfiguration gitCacheConfiguration;
    private readonly IGitCacheSizeRecorder gitCacheSizeRecorder;

    public GitSpaceLimit(IGitCacheConfiguration gitCacheConfiguration, IGitCacheSizeRecorder gitCacheSizeRecorder)
    {
        this.gitCacheConfiguration = gitCacheConfiguration;
        this.gitCacheSizeRecorder = gitCacheSizeRecorder;
    }

    private string ErrorMessage =>
        $"Unable to perform this operation as the local git cache is using more space than is available as set by the configured limit of {((long)gitCacheConfiguration.GitRepositoryCacheFullThresholdBytes).ToFileSizeString()}. Please use a smaller repository or remove any not in use.";

    /// <summary>
    /// A threshold of zero means no limit, and every check below is skipped.
    /// </summary>
    private bool AreLimitsSet => gitCacheConfiguration.GitRepositoryCacheFullThresholdBytes != 0;

    public async Task<T> DoOperationWithPostCheck<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken, Func<Task>? onPostFailure = null)
    {
        // If there are no limits set, there's nothing we need to do here, so just perform the operation
        if (!AreLimitsSet)
            return await operation(cancellationToken);

        // The operation is refused up front only when usage exceeds the threshold. Usage exactly
        // equal to it still proceeds.
        if (IsOverTheLimit(gitCacheSizeRecorder.GetCurrentGitCacheSizeInBytes()))
            throw new InvalidOperationException(ErrorMessage);

        var result = await operation(cancellationToken);

        // We're checking this after the operation has been performed as if it if caches locally we may already be over the limit
        if (IsOverTheLimit(gitCacheSizeRecorder.GetCurrentGitCacheSizeInBytes()))
        {
            // The operation's result is discarded, and the caller only sees the exception.
            if (onPostFailure != null) await onPostFailure();
            throw new InvalidOperationException(ErrorMessage);
        }

        return result;
    }

    public void DoOperationWithProgressHandler(Action<TransferProgressHandler> operation, Func<Task>? onUserCancelledOperation = null)
    {
        // If there are no limits set, there's nothing we need to do here, so just perform the operation
        if (!AreLimitsSet)
        {
            // A handler that always returns true never cancels the transfer.
            operation.Invoke(_ => true);
            return;
        }

        var currentUsageBytes = gitCacheSizeRecorder.GetCurrentGitCacheSizeInBytes();
        if (IsOverTheLimit(currentUsageBytes))
            throw new InvalidOperationException(ErrorMessage);

        try
        {
            var thresholdBytes = gitCacheConfiguration.GitRepositoryCacheFullThresholdBytes;
            // The pre-check ensures usage is at most the threshold, so this unsigned subtraction
            // cannot wrap. With a threshold of 1000 and usage of 600, 400 bytes remain. At 401
            // received bytes the handler returns false and LibGit2Sharp cancels with
            // UserCancelledException.
            var remainingSpaceBytes = thresholdBytes - currentUsageBytes;
            operation.Invoke(progress => (ulong)progress.ReceivedBytes <= remainingSpaceBytes);
        }
        catch (LibGit2Sharp.UserCancelledException)
        {
            onUserCancelledOperation?.Invoke().GetAwaiter().GetResult();

            throw new InvalidOperationException(ErrorMessage);
        }

        // This runs only after a limited transfer that stayed within budget, so the next check
        // measures the new size.
        gitCacheSizeRecorder.InvalidateCache();
    }

    /// <summary>
    /// The comparison is strictly greater, so usage equal to the threshold counts as within the
    /// limit.
    /// </summary>
    private bool IsOverTheLimit(ulong currentUsageBytes)
    {
        var thresholdBytes = gitCacheConfiguration.GitRepositoryCacheFullThresholdBytes;
        return currentUsageBytes > thresholdBytes;
    }
}
