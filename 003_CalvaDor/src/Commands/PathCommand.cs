/*
 * Registers command-line options that change where the server keeps its files, and queues one
 * operation per option for the base class to run. The cache directory option writes straight to
 * the home configuration. Every other option loads one shared PathConfiguration, makes sure the
 * target directory exists, and stores the path relative to its root. A cluster-wide mutex is
 * acquired before the operations start. On completion the cached configuration is saved once, if
 * any option loaded it, a restart is voted for, and the mutex is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands
{
    public class PathCommand : AbstractMultiOperationCommand
    {
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IOctopusFileSystem> fileSystem;
        readonly Lazy<IPathConfigurationStore> pathConfigurationStore;
        readonly Lazy<IWritableHomeConfiguration> homeConfiguration;
        readonly Lazy<INonThrottledClusterWideMutex> clusterWideMutex;
        /// <summary>
        /// Lock handle set in BeforeStartOperations and disposed in Completed. It stays null if
        /// acquisition never happened.
        /// </summary>
        IDisposable? commandLineClusterWideMutex;
        /// <summary>
        /// Guards InitializeStore so the store initializer runs at most once per command, even when
        /// several path options are queued.
        /// </summary>
        bool hasStoreBeenInitialized;

        /// <summary>
        /// One in-memory copy shared by all path operations, so their edits build up on the same
        /// object. Null means no path option loaded it, and Completed then skips the save.
        /// </summary>
        PathConfiguration? cachedPathConfiguration;

        public PathCommand(Lazy<IStoreInitializer> storeInitializer, Lazy<IPathConfigurationStore> pathConfigurationStore, IApplicationInstanceSelector instanceSelector, Lazy<IOctopusFileSystem> fileSystem, Lazy<IWritableHomeConfiguration> homeConfiguration,
            ILogger logger, ILogFileOnlyLogger logFileOnlyLogger, Lazy<INonThrottledClusterWideMutex> clusterWideMutex) : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.storeInitializer = storeInitializer;
            this.pathConfigurationStore = pathConfigurationStore;
            this.fileSystem = fileSystem;
            this.homeConfiguration = homeConfiguration;
            this.clusterWideMutex = clusterWideMutex;
            Options.AddSkipDatabaseCompatabilityCheck();
            Options.AddSkipDatabaseSchemaUpgradeCheck();

            Options.Add("cacheDirectory=", "Directory to use for temporary files and caching, e.g. downloaded packages. The data in this directory can be removed when the CalvaDor is not running. This directory should not be shared between nodes.", v => QueueOperation(() =>
            {
                // An empty value becomes null so the cache directory is reset. The log then shows
                // "<default>" instead of a blank.
                if (string.IsNullOrEmpty(v))
                    v = null;
                Logger.Information("Setting cache directory to: {CacheDirectory}", v ?? "<default>");
                this.homeConfiguration.Value.SetCacheDirectory(v);
                // This change goes straight to the home configuration and never touches
                // cachedPathConfiguration, so Completed saves nothing on its behalf.
                VoteForRestart();
            }));

            Options.Add("clusterShared=", "Set the root path where shared files will be stored for Octopus clusters", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                // The cluster shared root is checked and stored against the home directory itself,
                // not against any existing cluster shared directory.
                ValidatePath(homeConfiguration.Value.HomeDirectory, v, "clusterShared");
                config.ClusterSharedDirectory = PathConverter.MakeRelative(homeConfiguration.Value.HomeDirectory, v);
                Logger.Information("Set cluster shared directory path to: {ClusterSharedDirectory}", config.ClusterSharedDirectory);
            }));

            Options.Add("executionsClusterShared=", "Set the root path where transient execution files will be stored for Octopus clusters. This directory is used for transient data during the execution of Deployments, Runbooks, and other server tasks. It contains folders for DataStreams (Polling Tentacle Redis Pending Request Queue), SharedPackageCache, and DataBus. This directory must be shared between Octopus servers within a cluster and does not contain long-lived data.\n\nNote: Before changing this setting, ensure that no tasks are running on the Octopus Servers. Additionally, the previously used directories (DataBus, DataStreams, SharedPackageCache) in the ClusterShared directory or the Home directory will no longer used and can be manually deleted since they will not be cleaned up automatically.", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                // Like clusterShared, this path is resolved and stored relative to the home
                // directory.
                ValidatePath(homeConfiguration.Value.HomeDirectory, v, "executionsClusterShared");
                config.ExecutionsClusterSharedDirectory = PathConverter.MakeRelative(homeConfiguration.Value.HomeDirectory, v);
                Logger.Information("Set executions cluster shared directory path to: {ExecutionsClusterSharedDirectory}", config.ExecutionsClusterSharedDirectory);
            }));

            Options.Add("nugetRepository=", "Set the package path for the built-in package repository", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                // The root comes from the shared cached configuration. If a clusterShared
                // operation has already updated it in this run, this path resolves against the new
                // root.
                var rootPath = GetClusterSharedRootPath(config);
                ValidatePath(rootPath, v, "nugetRepository");
                config.PackagesDirectory = PathConverter.MakeRelative(rootPath, v);
                Logger.Information("Set built-in package repository path to: {PackagesDirectory}", config.PackagesDirectory);
            }));

            Options.Add("artifacts=", "Set the path where artifacts are stored", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                var rootPath = GetClusterSharedRootPath(config);
                ValidatePath(rootPath, v, "artifacts");
                config.ArtifactsDirectory = PathConverter.MakeRelative(rootPath, v);
                Logger.Information("Set artifact path to: {ArtifactsDirectory}", config.ArtifactsDirectory);
            }));

            Options.Add("imports=", "Set the path where imported zip files are stored", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                var rootPath = GetClusterSharedRootPath(config);
                ValidatePath(rootPath, v, "imports");
                config.ImportsDirectory = PathConverter.MakeRelative(rootPath, v);
                Logger.Information("Set imports path to: {ImportsDirectory}", config.ImportsDirectory);
            }));

            Options.Add("taskLogs=", "Set the path where task logs are stored", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                var rootPath = GetClusterSharedRootPath(config);
                ValidatePath(rootPath, v, "taskLogs");
                config.TaskLogDirectory = PathConverter.MakeRelative(rootPath, v);
                Logger.Information("Set task log path to: {TaskLogDirectory}", config.TaskLogDirectory);
            }));

            Options.Add("eventExports=", "Set the path where event audit logs are exported", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                var rootPath = GetClusterSharedRootPath(config);
                ValidatePath(rootPath, v, "eventExports");
                config.EventExportsDirectory = PathConverter.MakeRelative(rootPath, v);
                Logger.Information("Set event export path to: {EventExportsDirectory}", config.EventExportsDirectory);
            }));

            Options.Add("telemetry=", "Set the path where telemetry is stored", v => QueueOperation(async (ct) =>
            {
                var config = await GetPathConfiguration(ct);
                var rootPath = GetClusterSharedRootPath(config);
                ValidatePath(rootPath, v, "telemetry");
                config.TelemetryDirectory = PathConverter.MakeRelative(rootPath, v);
                Logger.Information("Set telemetry path to: {TelemetryDirectory}", config.TelemetryDirectory);
            }));
        }

        /// <summary>
        /// With no cluster shared directory configured this returns the home directory. Otherwise
        /// the stored value, which may be relative, is made absolute against home.
        /// </summary>
        string GetClusterSharedRootPath(PathConfiguration config)
        {
            return config.ClusterSharedDirectory is null
                ? homeConfiguration.Value.HomeDirectory
                : PathConverter.MakeAbsolute(homeConfiguration.Value.HomeDirectory, config.ClusterSharedDirectory);
        }

        protected override async Task BeforeStartOperations(int operationCount, CancellationToken cancellationToken)
        {
            // Acquired before any queued operation runs and held until Completed, so all the
            // changes in this command happen under one lock.
            commandLineClusterWideMutex = await clusterWideMutex.Value.Acquire(CommandLineClusterWideMutexName, cancellationToken);
        }

        protected override void Completed()
        {
            // Saves and restarts only when a path operation loaded the configuration, so all path
            // changes become a single write.
            if (cachedPathConfiguration is not null)
            {
                pathConfigurationStore.Value.Save(cachedPathConfiguration);
                VoteForRestart();
            }

            // Released after the save, so the write itself happens while the lock is held. The
            // null-conditional covers the case where acquisition never happened.
            commandLineClusterWideMutex?.Dispose();

            base.Completed();
        }

        /// <summary>
        /// Rejects a blank value first. It then converts the path to relative and back to absolute
        /// against rootPath, so the directory it creates is the same one the caller will store. Any
        /// exception from the file system becomes a ControlledFailureException naming that absolute
        /// path.
        /// </summary>
        void ValidatePath(string rootPath, string path, string commandName)
        {
            AssertNotNullOrWhitespace(path, commandName, "A value for --" + commandName + " must be supplied");
            var relative = PathConverter.MakeRelative(rootPath, path);
            var absolute = PathConverter.MakeAbsolute(rootPath, relative);
            try
            {
                fileSystem.Value.EnsureDirectoryExists(absolute);
            }
            catch (Exception ex)
            {
                throw new ControlledFailureException("Failed to ensure directory '" + absolute + "' exists: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The flag is set only after Initialize completes, so a cancelled or failed initialization
        /// is tried again on the next call.
        /// </summary>
        private async ValueTask InitializeStore(CancellationToken cancellationToken)
        {
            if (hasStoreBeenInitialized)
            {
                return;
            }

            await storeInitializer.Value.Initialize(cancellationToken);
            hasStoreBeenInitialized = true;
        }

        private async ValueTask<PathConfiguration> GetPathConfiguration(CancellationToken cancellationToken)
        {
            await InitializeStore(cancellationToken);
            // ??= loads the configuration only on the first call, after the store is initialized.
            // Every later call returns that same cached instance.
            return cachedPathConfiguration ??= pathConfigurationStore.Value.LoadPathConfiguration();
        }
    }
}
