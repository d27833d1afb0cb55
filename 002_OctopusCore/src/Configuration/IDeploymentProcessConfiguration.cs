/*
 * Deployment process settings: the package cache directory, the number of inactive days before
 * eviction, two disk thresholds in gigabytes, and the maximum number of concurrent tasks.
 */
namespace Octopus.Core.Configuration
{
    public interface IDeploymentProcessConfiguration
    {
        string CacheDirectory { get; }
        int DaysOfInactivityBeforeEvictionOfCachePackages { get; }
        int LowDiskSpaceThresholdGigabytes { get; }
        int CacheDirectoryFullThresholdGigabytes { get; }

        int MaxConcurrentTasks { get; }
    }
}
