/*
 * Adds setters for deployment-process settings on top of the read-only base class. All writes go
 * to the same key-value store passed to the base.
 */
using Octopus.Configuration;
using CalvaDor.Extensibility.HostServices.Configuration;
using Octopus.Shared.Configuration;

namespace Octopus.Core.Configuration
{
    public class WritableDeploymentProcessConfiguration : DeploymentProcessConfiguration, IWritableDeploymentProcessConfiguration
    {
        readonly IWritableKeyValueStore settings;

        public WritableDeploymentProcessConfiguration(IWritableKeyValueStore keyValueStore, IHomeConfiguration homeConfiguration) : base(keyValueStore, homeConfiguration)
        {
            settings = keyValueStore;
        }

        public bool SetDaysOfInactivityBeforeEvictionOfCachePackages(int numberOfDays)
        {
            // The older cache-days setting is removed before the eviction-days value is written,
            // so only the newer key remains. This method returns true regardless of what Set
            // reports.
            settings.Remove(DaysToCachePackagesSettingName);
            settings.Set(DaysOfInactivityBeforeEvictionOfCachePackagesName, numberOfDays);
            return true;
        }

        public bool SetLowDiskSpaceThresholdGigabytes(int gigabytes)
        {
            // The remaining setters pass Set's own result straight back to the caller.
            return settings.Set(LowDiskSpaceThresholdSettingName, gigabytes);
        }

        public bool SetCacheDirectoryFullThresholdGigabytes(int gigabytes)
        {
            return settings.Set(CacheDirectoryFullThresholdSettingName, gigabytes);
        }

        public bool SetMaxConcurrentTasks(int maxTasks)
        {
            return settings.Set(MaxConcurrentTasksSettingName, maxTasks);
        }
    }
}
