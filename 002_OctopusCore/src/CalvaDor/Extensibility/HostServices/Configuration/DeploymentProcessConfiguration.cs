using Octopus.Configuration;
using Octopus.Core.Configuration;
using Octopus.Shared.Configuration;

namespace CalvaDor.Extensibility.HostServices.Configuration;

/// <summary>
/// The package cache settings of this server instance, read from its key-value settings: where the
/// cache is, after how many days without use a cached package is evicted, the free-space and
/// folder-size thresholds that start a clean-up, and the (no longer used) task limit.
/// </summary>
public class DeploymentProcessConfiguration : IDeploymentProcessConfiguration
{
    /// <summary>
    /// The older setting that the days of inactivity replaced; read when the newer one is not set.
    /// </summary>
    protected const string DaysToCachePackagesSettingName = "Octopus.Deployment.CachePackages";
    protected const string DaysOfInactivityBeforeEvictionOfCachePackagesName = "Octopus.Deployment.CachePackagesInactivityDays";
    protected const string LowDiskSpaceThresholdSettingName = "Octopus.Deployment.CacheLowDiskSpaceThresholdGigabytes";
    protected const string CacheDirectoryFullThresholdSettingName = "Octopus.Deployment.CacheDirectoryFullThresholdGigabytes";
    protected const string MaxConcurrentTasksSettingName = "Octopus.Deployment.MaxConcurrentTasks";

    public const int DefaultDaysOfInactivityBeforeEvictionOfCachePackages = 20;
    public const int DefaultLowDiskSpaceThresholdGigabytes = 1;

    readonly IKeyValueStore settings;
    readonly IHomeConfiguration homeConfiguration;

    public DeploymentProcessConfiguration(IKeyValueStore keyValueStore, IHomeConfiguration homeConfiguration)
    {
        settings = keyValueStore;
        this.homeConfiguration = homeConfiguration;
    }

    public string CacheDirectory => homeConfiguration.CacheDirectory
                                    ?? throw new InvalidOperationException("The home directory of this instance has not been configured, so it has no package cache.");

    public int DaysOfInactivityBeforeEvictionOfCachePackages
        => settings.Get<int?>(DaysOfInactivityBeforeEvictionOfCachePackagesName)
           ?? settings.Get<int?>(DaysToCachePackagesSettingName)
           ?? DefaultDaysOfInactivityBeforeEvictionOfCachePackages;

    public int LowDiskSpaceThresholdGigabytes => settings.Get(LowDiskSpaceThresholdSettingName, DefaultLowDiskSpaceThresholdGigabytes);

    /// <summary>
    /// Zero means the cache folder has no size limit.
    /// </summary>
    public int CacheDirectoryFullThresholdGigabytes => settings.Get(CacheDirectoryFullThresholdSettingName, 0);

    /// <summary>
    /// Zero means no limit; the node's task cap is what limits tasks now.
    /// </summary>
    public int MaxConcurrentTasks => settings.Get(MaxConcurrentTasksSettingName, 0);
}
