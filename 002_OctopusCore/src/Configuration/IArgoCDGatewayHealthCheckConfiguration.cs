/*
 * Interval between gateway health check tasks.
 */
using System;

namespace Octopus.Core.Configuration
{
    public interface IArgoCDGatewayHealthCheckConfiguration
    {
        TimeSpan HealthCheckTaskInterval { get; }
    }
}
