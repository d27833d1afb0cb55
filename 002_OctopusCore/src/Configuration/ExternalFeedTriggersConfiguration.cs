/*
 * Polling interval and package version fetch timeout for external feed triggers. Each is read from
 * an environment variable on every access, with defaults of three and nine minutes.
 */
using Octopus.Core.Properties;

namespace Octopus.Core.Configuration;

public class ExternalFeedTriggersConfiguration : IExternalFeedTriggersConfiguration
{
    public TimeSpan PollingPeriod
    {
        get => EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__ExternalFeedTriggers__PollingPeriod", TimeSpan.FromMinutes(3));
    }

    public TimeSpan PackageVersionFetcherTimeout
    {
        get => EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__ExternalFeedTriggers__PackageVersionFetcherTimeout", TimeSpan.FromMinutes(9));
    }
}
