/*
 * Polling period and version fetcher timeout for external feed triggers.
 */
using System;

namespace Octopus.Core.Configuration
{
    public interface IExternalFeedTriggersConfiguration
    {
        TimeSpan PollingPeriod { get; }
        TimeSpan PackageVersionFetcherTimeout { get; }
    }
}
