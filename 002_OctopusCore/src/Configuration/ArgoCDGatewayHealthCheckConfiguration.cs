/*
 * Supplies the ArgoCD gateway health check interval, rereading an environment variable on every
 * property access and defaulting to one day.
 */
using System;
using Octopus.Core.Properties;

namespace Octopus.Core.Configuration;

/// <summary>
/// <para>Represents the configuration for the <see cref="ArgoCDGatewayHealthCheckBackgroundTask"/>.</para>
/// </summary>
public class ArgoCDGatewayHealthCheckConfiguration : IArgoCDGatewayHealthCheckConfiguration
{
    public TimeSpan HealthCheckTaskInterval
        => EnvironmentVariables.TryGetTimeSpanOrDefault(
            "OCTOPUS__ArgoCDGateways__HealthCheckTaskInterval",
            TimeSpan.FromDays(1));
}
