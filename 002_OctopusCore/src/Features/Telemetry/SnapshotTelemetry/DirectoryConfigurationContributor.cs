/*
 * Produces one snapshot telemetry record that says whether a cluster shared directory is
 * configured, unless an environment variable switches the contributor off. When enabled, it loads
 * the path configuration from the store and builds a single key/value pair. It stamps the record
 * with the clock's current UTC time in Unix milliseconds and returns it as a one-element array.
 * The collection runs inside a timed logging operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Properties;
using Octopus.CoreUtilities.Extensions;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry;

public class DirectoryConfigurationContributor : ISnapshotTelemetryContributor
{
    private readonly IPathConfigurationStore pathConfigurationStore;
    private readonly ILogger logger;
    private readonly IClock clock;

    public DirectoryConfigurationContributor(IPathConfigurationStore pathConfigurationStore, IClock clock, ILogger logger)
    {
        this.pathConfigurationStore = pathConfigurationStore;
        this.logger = logger;
        this.clock = clock;
    }

    public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
    {
        // No real asynchronous work happens here; this await only lets the method be declared
        // async.
        await Task.CompletedTask;
        // The variable is checked on every call, with true passed as the fallback value.
        if (!EnvironmentVariables.TryGetOrDefault("OCTOPUS__Telemetry__EnableDirectoryConfigurationTelemetry", true))
        {
            logger.Verbose("Directory configuration contributor is disabled");
            // A disabled contributor returns an empty array rather than null.
            return [];
        }

        using var operation = logger.BeginTimedOperation("Collecting cluster shared directory snapshot telemetry").WithWarningDuration(TimeSpan.FromSeconds(10));
        var pathConfiguration = pathConfigurationStore.LoadPathConfiguration();

        var instances = new List<SnapshotTelemetryInstance>();
        var data = new List<KeyValuePair<string, string>>
        {
            new("clusterSharedDirectoryIsSet", (!pathConfiguration.ClusterSharedDirectory.IsNullOrEmpty()).ToString())
        };
        var instance = new SnapshotTelemetryInstance("ServerConfiguration.DirectoryConfiguration", data, clock.GetUtcTime().ToUnixTimeMilliseconds());
        instances.Add(instance);
        // Complete is reached only if loading the configuration did not throw.
        operation.Complete();
        return instances.ToArray();
    }
}
