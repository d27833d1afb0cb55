/*
 * Holds the TentacleBundle folder under the configured cache directory, where extracted upgrade
 * files are kept, and empties that folder on request.
 */
using System;
using System.IO;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Serilog;
using Octopus.Diagnostics.OpenTelemetry;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class TentacleUpgradePackageCache : ITentacleUpgradePackageCache
    {
        const string CacheSubDir = "TentacleBundle";

        private readonly IOctopusFileSystem fileSystem;

        public TentacleUpgradePackageCache(IOctopusFileSystem fileSystem, IHomeConfiguration homeConfiguration)
        {
            this.fileSystem = fileSystem;
            // A missing cache directory fails construction, so Directory is always set on a built
            // instance.
            if (homeConfiguration.CacheDirectory == null)
                throw new InvalidOperationException("Cache directory is null");

            Directory = fileSystem.GetFullPath(Path.Combine(homeConfiguration.CacheDirectory, CacheSubDir));
        }
        public string Directory { get; }

        public void Clean(ILogger logger)
        {
            Clean(logger.Information);
        }
        
        private void Clean(Action<string> log)
        {
            using var _ = ActivitySources.Default.StartActivity($"{nameof(TentacleUpgradePackageCache)}.Clean");

            // Nothing to clean when the folder has never been created.
            if (!fileSystem.DirectoryExists(Directory))
                return;

            foreach (var file in fileSystem.EnumerateFiles(Directory))
            {
                log("Deleting existing version of " + Path.GetFileName(file));
                // Each file returned by EnumerateFiles is logged and then deleted; the folder
                // itself stays.
                File.Delete(file);
            }
        }
    }
}
