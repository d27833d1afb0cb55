/*
 * Adds a download attempt count and a retry backoff in seconds to a feed.
 */
namespace Octopus.Core.Packages;

public interface IFeedWithDownloadRetries : IFeed
{
    int DownloadAttempts { get; }
    int DownloadRetryBackoffSeconds { get; }
}
