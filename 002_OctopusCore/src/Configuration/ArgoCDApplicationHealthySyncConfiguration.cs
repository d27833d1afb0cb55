/*
 * Supplies how often the ArgoCD application healthy-sync task checks for pending interruptions,
 * reading an environment variable on every property access and falling back to 30 seconds.
 */
using System;
using Octopus.Core.Properties;

namespace Octopus.Core.Configuration;

/// <summary>
/// <para>Represents the configuration for the <see cref="ArgoCDApplicationHealthySyncBackgroundTask"/>.</para>
/// </summary>
public class ArgoCDApplicationHealthySyncConfiguration : IArgoCDApplicationHealthySyncConfiguration
{
    public TimeSpan CheckPendingInterruptionsInterval
        => EnvironmentVariables.TryGetTimeSpanOrDefault(
            "OCTOPUS__ArgoCDApplicationHealthySync__CheckPendingInterruptionsInterval",
            TimeSpan.FromSeconds(30));
}
