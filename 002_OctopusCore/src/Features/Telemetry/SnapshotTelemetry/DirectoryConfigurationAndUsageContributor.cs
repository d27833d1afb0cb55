/*
 * Reports, for each of eight configured server directories, whether it is set and what the drive
 * holding it looks like: free and total bytes, file-system format and drive type. Contribute
 * returns nothing when the environment flag is off or the path configuration cannot be loaded.
 * Otherwise it builds a name-to-path map and probes each path inside its own try block. Each
 * result becomes one snapshot instance through CreateAndAddTelemetryInstance, which stamps the
 * shared clock time and the directory name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Properties;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class DirectoryConfigurationAndUsageContributor : ISnapshotTelemetryContributor
    {
        readonly IOctopusPaths octopusPaths;
        readonly ILogger logger;
        readonly IClock clock;
        readonly IOctopusFileSystem octopusFileSystem;
        readonly IPathConfigurationStore pathConfigurationStore;

        public DirectoryConfigurationAndUsageContributor(IOctopusPaths octopusPaths, IOctopusFileSystem octopusFileSystem, IPathConfigurationStore pathConfigurationStore, IClock clock, ILogger logger)
        {
            this.octopusPaths = octopusPaths;
            this.logger = logger;
            this.clock = clock;
            this.octopusFileSystem = octopusFileSystem;
            this.pathConfigurationStore = pathConfigurationStore;
        }

        public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
        {
            // Nothing here is awaited; this line only lets the method keep its async signature
            // while running synchronously.
            await Task.CompletedTask;

            // The default passed is true, so the contributor runs unless the variable explicitly
            // turns it off.
            if (!EnvironmentVariables.TryGetOrDefault("OCTOPUS__Telemetry__EnableDirectoryConfigurationTelemetry", true))
            {
                logger.Verbose("Directory configuration contributor is disabled");
                return Array.Empty<SnapshotTelemetryInstance>();
            }

            using var op = logger.BeginTimedOperation("Collecting directory configuration and usage snapshot telemetry").WithWarningDuration(TimeSpan.FromSeconds(10));

            if (!octopusPaths.CanLoadConfiguration())
            {
                logger.Information("Could not load path configuration, skipping sending DirectoryConfigurationAndUsage telemetry");
                return Array.Empty<SnapshotTelemetryInstance>();
            }

            var telemetry = new List<SnapshotTelemetryInstance>();

            // Building this map happens outside the per-directory try block, so an exception from
            // any path getter or from LoadPathConfiguration ends the whole call. Each key is both
            // the prefix of the data keys and the DirectoryPathType attribute.
            var paths = new Dictionary<string, string>
            {
                { "artifacts", octopusPaths.ArtifactsDirectory},
                { "imports", octopusPaths.ImportsDirectory },
                { "packages", octopusPaths.PackagesDirectory },
                { "telemetry", octopusPaths.TelemetryDirectory },
                { "taskLogs", octopusPaths.TaskLogDirectory },
                { "eventExports", octopusPaths.EventExportDirectory },
                // the below config will return null if not set, this might not be best practice but matches the original
                { "clusterShared", pathConfigurationStore.LoadPathConfiguration().ClusterSharedDirectory ?? "" },
                { "executionsClusterShared", pathConfigurationStore.LoadPathConfiguration().ExecutionsClusterSharedDirectory ?? "" }
            };

            foreach (var (name, path) in paths)
            {
                try
                {
                    var directoryConfigurationAndUsageTelemetryData = new List<KeyValuePair<string, string>>();

                    // Unset directories, including the two cluster-shared ones coalesced to an
                    // empty string above, get a single DirectoryIsSet = false entry and no drive
                    // probing.
                    if (path.IsNullOrEmpty())
                    {
                        directoryConfigurationAndUsageTelemetryData.Add(new KeyValuePair<string, string>(name + "DirectoryIsSet", "false"));

                        CreateAndAddTelemetryInstance(directoryConfigurationAndUsageTelemetryData, name, telemetry);
                        continue;
                    }

                    // If this returns null, the four entries below are still added but with null
                    // values; for the name packages the keys are packagesDirectoryFreeSpaceBytes,
                    // packagesDirectoryTotalSizeBytes and so on.
                    var driveInfo = octopusFileSystem.SafelyGetOctopusDriveInfo(path);

                    directoryConfigurationAndUsageTelemetryData.Add(new KeyValuePair<string,string>(name + "DirectoryFreeSpaceBytes", driveInfo?.AvailableFreeSpace.ToString()));
                    directoryConfigurationAndUsageTelemetryData.Add(new KeyValuePair<string,string>(name + "DirectoryTotalSizeBytes", driveInfo?.TotalSize.ToString()));
                    directoryConfigurationAndUsageTelemetryData.Add(new KeyValuePair<string,string>(name + "DirectoryDriveFormat", driveInfo?.DriveFormat));
                    directoryConfigurationAndUsageTelemetryData.Add(new KeyValuePair<string,string>(name + "DirectoryDriveType", driveInfo?.DriveType.ToString()));

                    CreateAndAddTelemetryInstance(directoryConfigurationAndUsageTelemetryData, name, telemetry);
                }
                catch (Exception ex)
                {
                    // A failure for one directory is logged, and only that directory's instance is
                    // left out; the loop goes on to the next entry.
                    logger.Information(ex, "Could not generate drive telemetry for {DirectoryName} directory at path {Path}", name, path);
                }
            }

            op.Complete();

            return telemetry.ToArray();
        }

        /// <summary>
        /// Every directory becomes its own instance under the same event name, told apart by the
        /// DirectoryPathType attribute; each takes its own clock reading.
        /// </summary>
        void CreateAndAddTelemetryInstance(List<KeyValuePair<string, string>> vals, string name, List<SnapshotTelemetryInstance> telemetry)
        {
            var instance = new SnapshotTelemetryInstance("ServerConfiguration.DirectoryConfiguration", vals, clock.GetUtcTime().ToUnixTimeMilliseconds());
            instance.WithAttribute("DirectoryPathType", name);
            telemetry.Add(instance);
        }

    }

}
