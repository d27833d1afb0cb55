/*
 * Writable deployment process settings. Eviction days, both gigabyte thresholds and maximum
 * concurrent tasks each have a setter that returns a bool; the cache directory has no setter.
 */
namespace Octopus.Core.Configuration
{
    public interface IWritableDeploymentProcessConfiguration : IDeploymentProcessConfiguration
    {
        bool SetDaysOfInactivityBeforeEvictionOfCachePackages(int numberOfDays);
        bool SetLowDiskSpaceThresholdGigabytes(int gigabytes);
        bool SetCacheDirectoryFullThresholdGigabytes(int gigabytes);

        bool SetMaxConcurrentTasks(int maxTasks);
    }
}
