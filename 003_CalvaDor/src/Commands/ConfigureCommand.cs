/*
 * Implements a command-line configure command that turns each recognised option into a queued
 * operation and applies it to node or database configuration. Option handlers registered in the
 * constructor do not act when parsed; each hands a closure to QueueOperation, and settings kept in
 * the database are deferred a second time into a list of asynchronous actions. Start calls the
 * base class first. Then, if any deferred actions exist, it initializes the database once, takes a
 * cluster-wide mutex and runs them in the order they were added. Flags for database initialization
 * and cached-value changes are shared by the handlers, Start and Completed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Configuration;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using Octopus.Core.Threading;
using Octopus.Core.WebPortal;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Links;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands
{
    /// <summary>
    /// Command whose constructor maps option prototypes to handlers. Most dependencies are Lazy, so
    /// a store is only resolved when an option that uses it actually runs.
    /// </summary>
    public class ConfigureCommand : AbstractMultiOperationCommand
    {
        /// <summary>
        /// Resolved only by InitializeDatabaseIfRequired, so runs that change just file-based
        /// settings never build the store.
        /// </summary>
        readonly Lazy<IStoreInitializer> storeInitializer;
        /// <summary>
        /// Read only for its external connection string, which is asserted before the store is
        /// initialized.
        /// </summary>
        readonly Lazy<IWritableSqlDatabaseConnectionStringConfiguration> databaseConfiguration;
        /// <summary>
        /// Database-bound actions collected while queued operations run. Start executes them in
        /// insertion order, all under one cluster-wide mutex; synchronous ones are wrapped by the
        /// Action overload below.
        /// </summary>
        readonly List<Func<CancellationToken, ValueTask>> optionsRequiringDatabase = [];
        /// <summary>
        /// Acquired once in Start around the whole batch of database actions, not once per action.
        /// </summary>
        readonly Lazy<INonThrottledClusterWideMutex> clusterWideMutex;
        /// <summary>
        /// Set only by contributed options marked IsCached; Completed reads it to warn that nodes
        /// refresh cached values after a heartbeat interval.
        /// </summary>
        bool cachedConfigChangesMade;
        /// <summary>
        /// Guards InitializeDatabaseIfRequired so the store is initialized at most once per run,
        /// whether Start or the listen-prefix detector calls it first.
        /// </summary>
        bool isDatabaseInitialized;

        /// <summary>
        /// Registers every option. Values are checked when the queued operation runs, not at parse
        /// time, so a bad value surfaces as a ControlledFailureException from that operation.
        /// </summary>
        public ConfigureCommand(
            IApplicationInstanceSelector instanceSelector,
            ILogger logger,
            IOctopusFileSystem fileSystem,
            Lazy<IWritableHomeConfiguration> home,
            Lazy<IWritableServerNodeNameConfiguration> serverNodeNameConfig,
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IWritableCommunicationsConfiguration> communicationsConfiguration,
            Lazy<IWritableDeploymentProcessConfiguration> process,
            Lazy<IWritableBundledPackageStoreConfiguration> bundledPackageStore,
            Lazy<IWritableNodeWebPortalConfigurationStore> nodeWebPortalConfigurationStore,
            Lazy<IEnumerable<IContributeToConfigureCommand>> configureCommandContributors,
            Lazy<ILetsEncryptWebListenPrefixModificationDetector> letsEncryptModificationDetector,
            Lazy<IUpgradeConfigurationStore> upgradeConfigurationStore,
            Lazy<IWritableSqlDatabaseConnectionStringConfiguration> databaseConfiguration,
            Lazy<Core.RelationalStorage.IRawRelationalStore> rawRelationalStore,
            Lazy<IRawEventStore> rawEventStore,
            Lazy<IServerConfigurationStore> serverConfigurationStore,
            Lazy<IWriteableServerConfigurationStore> writeableServerConfigurationStore,
            Lazy<INonThrottledClusterWideMutex> clusterWideMutex,
            ILogFileOnlyLogger logFileOnlyLogger)
            : base(instanceSelector, logger, logFileOnlyLogger)
        {
            // Only these three dependencies are kept as fields because Start and
            // InitializeDatabaseIfRequired need them; the rest are captured by the option lambdas.
            this.storeInitializer = storeInitializer;
            this.databaseConfiguration = databaseConfiguration;
            this.clusterWideMutex = clusterWideMutex;

            // File-based setting applied directly, not deferred to the database phase. A relative
            // path is made absolute against the process working directory before it is stored.
            Options.Add("home=", $"Home directory", v => QueueOperation(() =>
            {
                Logger.Information("Set home directory to: {HomeDirectory}", v);
                var homeDirectory = fileSystem.GetFullPath(v);
                Logger.Information("Setting home directory to: {HomeDirectory}", homeDirectory);
                // The directory is created before it is recorded, so the saved home always points
                // at an existing folder.
                fileSystem.EnsureDirectoryExists(homeDirectory);

                home.Value.SetHomeDirectory(homeDirectory);
                VoteForRestart();
            }));

            Options.AddSkipDatabaseCompatabilityCheck();
            Options.AddSkipDatabaseSchemaUpgradeCheck();

            // Applied directly to node configuration, without waiting for the database; the old
            // name is read first so the log shows both values.
            Options.Add("serverNodeName=", $"Deprecated: set the node name via the create-instance command instead. Unique Server Node name for a clustered environment.", v => QueueOperation(() =>
            {
                Logger.Warning("Using the 'configure' command to modify the Server Node Name is not recommended, as it may cause licensing issues. Prefer setting the Server Node Name via the 'create-instance' command.");
                Logger.Information("Changing Server Node name from {OldValue} to {NewValue}.", serverNodeNameConfig.Value.ServerNodeName, v);
                serverNodeNameConfig.Value.SetServerNodeName(v);
            }));

            // Deferred: both the read of the current URI and the write go through database-backed
            // stores.
            Options.Add("serverUri=", $"Set the Server URI; used for generating OIDC tokens and other external services that require a URI for this CalvaDor instance.", v => QueueOperation(() =>
            {
                AddOptionRequiringDatabase(() =>
                {
                    Logger.Information("Changing Server URI from {OldValue} to {NewValue}.", serverConfigurationStore.Value.GetServerUri(), v);
                    writeableServerConfigurationStore.Value.SetServerUri(v);
                });
            }));

            // Shares the local function at the end of the constructor with
            // cachePackagesInactivityDays, so both options parse and store the same setting.
            Options.Add("cachePackages=", $"Deprecated: use --cachePackagesInactivityDays instead. Sets cachePackagesInactivityDays.", v => QueueOperation(() =>
            {
                Logger.Warning("The 'cachePackages' option is deprecated. Please use 'cachePackagesInactivityDays' instead.");

                ConfigureCachePackageInactivityDays(v);
            }));

            Options.Add("cachePackagesInactivityDays=", $"Days of inactivity before eviction of cached packages. Default: 20", v => QueueOperation(() =>
            {
                ConfigureCachePackageInactivityDays(v);
            }));

            Options.Add("cacheLowDiskSpaceThreshold=", $"Threshold of free disk space (in gigabytes) where packages are cleaned up from cache. Recently accessed files will not be deleted. Default: 1",
                v => QueueOperation(() =>
                {
                    // Non-integers such as "1.5" or "two" are rejected. Negative integers pass
                    // this check.
                    if (!int.TryParse(v, out var desiredValue)) throw new ControlledFailureException("The value '" + v + "' is not valid. Please enter an integer.");
                    Logger.Information("Changing 'cache low disk space threshold' from {OldValue} to {NewValue}.", process.Value.LowDiskSpaceThresholdGigabytes, desiredValue);
                    process.Value.SetLowDiskSpaceThresholdGigabytes(desiredValue);
                }));

            Options.Add("cacheDirectoryFullThreshold=", $"Threshold of the size of the cache folder (in gigabytes) where packages are cleaned up from cache. Recently accessed files will not be deleted. Default: 0 (no limit)", v => QueueOperation(() =>
            {
                if (!int.TryParse(v, out var desiredValue)) throw new ControlledFailureException("The value '" + v + "' is not valid. Please enter an integer.");
                Logger.Information("Changing 'cache directory full threshold' from {OldValue} to {NewValue}.", process.Value.CacheDirectoryFullThresholdGigabytes, desiredValue);
                process.Value.SetCacheDirectoryFullThresholdGigabytes(desiredValue);
            }));

            Options.Add("maxConcurrentTasks=", $"Deprecated: may be removed in a future release (currently has no effect; set Task Cap instead).  Maximum number of concurrent tasks that the CalvaDor can execute. Default is 0 (no limit).",
                v => QueueOperation(() =>
                {
                    // Parsed and stored like the other integer settings, even though the
                    // description says the setting has no effect.
                    if (!int.TryParse(v, out var desiredValue)) throw new ControlledFailureException("The value '" + v + "' is not valid. Please enter an integer.");
                    Logger.Information("Changing maximum concurrent tasks from {OldValue} to {NewValue}.", process.Value.MaxConcurrentTasks, v);
                    process.Value.SetMaxConcurrentTasks(desiredValue);
                }));

            Options.Add("upgradeCheck=", $"Whether checking for upgrades is allowed (true or false)",
                v => QueueOperation(() =>
                {
                    // The value is parsed before the database action is queued, so "maybe" fails
                    // this operation without touching the database.
                    if (!bool.TryParse(v, out var desiredValue)) throw new ControlledFailureException("The value '" + v + "' is not valid. Valid values are true or false.");

                    AddOptionRequiringDatabase(() =>
                    {
                        // Read-modify-write of the whole upgrade configuration object. Get, Change
                        // and Update must stay together so no other field is lost.
                        var config = upgradeConfigurationStore.Value.Get();
                        Logger.Information("Changing 'allow checking for upgrades' from {OldValue} to {NewValue}.", config.AllowChecking, desiredValue);
                        config.ChangeAllowChecking(desiredValue);
                        upgradeConfigurationStore.Value.Update(config);
                    });
                }));

            // Hidden from help output via hide: true, yet still accepted; it updates both the
            // telemetry document and the statistics flag.
            Options.Add("upgradeCheckWithStatistics=",
                $"Deprecated: please use sendTelemetry to determine whether octopus sends usage statistics. Include usage statistics when checking for upgrades (true or false)",
                v => QueueOperation(() =>
                {
                    if (!bool.TryParse(v, out var desiredValue))
                        throw new ControlledFailureException("The value '" + v + "' is not valid. Valid values are true or false.");

                    AddOptionRequiringDatabase(() =>
                    {
                        Logger.Warning("Using the 'upgradeCheckWithStatistics' option is not recommended, this option will be removed from Octopus in the future. You may disable sending telemetry using the 'sendTelemetry' command. see https://links.example/telemetry");
                        // Telemetry is written first in its own committed transaction, so it
                        // persists even if the later upgrade-config update throws.
                        UpdateSendTelemetryConfiguration(rawRelationalStore, rawEventStore, desiredValue);

                        var config = upgradeConfigurationStore.Value.Get();
                        Logger.Information("Changing 'include usage statistics when checking for upgrades' from {OldValue} to {NewValue}.", config.IncludeStatistics, desiredValue);
                        config.ChangeIncludeStatistics(desiredValue);
                        upgradeConfigurationStore.Value.Update(config);
                    });
                }),
                hide: true);

            Options.Add("sendTelemetry=", $"Whether telemetry data is sent to Octopus (true or false)",
                v => QueueOperation(() =>
                {
                    if (!bool.TryParse(v, out var desiredValue))
                        throw new ControlledFailureException("The value '" + v + "' is not valid. Valid values are true or false.");

                    AddOptionRequiringDatabase(() =>
                    {
                        // Goes through the same transactional path as the deprecated option, which
                        // also records a permanent event.
                        UpdateSendTelemetryConfiguration(rawRelationalStore, rawEventStore, desiredValue);
                    });
                }));

            Options.Add("commsListenPort=", $"TCP port that the communications service should listen on",
                v => QueueOperation(() =>
                {
                    // Only integer parsing is done here; the 0–65535 text is part of the message,
                    // and the port is stored as parsed.
                    if (!int.TryParse(v, out var desiredValue)) throw new ControlledFailureException($"The value '{v}' is not valid. Please enter an integer between 0 and 65535.");

                    AddOptionRequiringDatabase(() =>
                    {
                        Logger.Information("Changing 'Comms listen port' from {OldValue} to {NewValue}.", communicationsConfiguration.Value.ServicesPort, desiredValue);
                        communicationsConfiguration.Value.SetServicesPort(desiredValue);
                        // The restart vote is cast inside the deferred action, so it happens only
                        // once the database phase actually runs.
                        VoteForRestart();
                    });
                })
            );

            Options.Add("grpcListenPort=", $"TCP port that the gRPC services should listen on",
                v => QueueOperation(() =>
                {
                    if (!int.TryParse(v, out var desiredValue)) throw new ControlledFailureException($"The value '{v}' is not valid. Please enter an integer between 0 and 65535.");
                    AddOptionRequiringDatabase(() =>
                    {
                        Logger.Information("Changing 'gRPC listen port' from {OldValue} to {NewValue}.", communicationsConfiguration.Value.GrpcServicesPort, desiredValue);
                        communicationsConfiguration.Value.SetGrpcServicesPort(desiredValue);
                        VoteForRestart();
                    });
                }));

            // Expects true or false, matched case-insensitively by bool.TryParse; the stored value
            // takes effect through a restart vote.
            Options.Add("grpcInsecureListener=", "Whether the gRPC listener should be insecure and use HTTP (Defaults to false)", v => QueueOperation(() =>
            {
                if (!bool.TryParse(v, out var desiredValue))
                    throw new ControlledFailureException($"The value '{v}' is not valid. Valid values are true or false.");

                AddOptionRequiringDatabase(() =>
                {
                    Logger.Information("Changing 'gRPC insecure listener' from {OldValue} to {NewValue}", communicationsConfiguration.Value.GrpcServicesInsecureListener, desiredValue);
                    communicationsConfiguration.Value.SetGrpcServicesInsecureListener(desiredValue);
                    VoteForRestart();
                });
            }));

            // Unlike the other communications settings, this prefix is written directly rather
            // than in the database phase.
            Options.Add("commsListenWebSocket=", "WebSocket prefix that the communications service should listen on (e.g. 'https://+:443/OctopusComms'); set to blank to disable websockets. Refer to " + OctoLink.Create("WebSocketComms") + ".", v => QueueOperation(() =>
            {
                Logger.Information("Changing WebSocket listen prefix from {OldValue} to {NewValue}", communicationsConfiguration.Value.WebSocketPrefix, v);

                // Blank or whitespace input clears the prefix to null, which disables WebSocket
                // listening, and skips the OS and scheme checks.
                if (string.IsNullOrWhiteSpace(v))
                {
                    communicationsConfiguration.Value.SetWebSocketPrefix(null);
                }
                else
                {
                    if (!HalibutRuntime.OSSupportsWebSockets)
                    {
                        throw new ControlledFailureException("Websockets is only supported on Windows Server 2012 and later.");
                    }

                    if (!v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ControlledFailureException("The WebSocket listen prefix must start with https://");
                    }

                    communicationsConfiguration.Value.SetWebSocketPrefix(v);
                }

                VoteForRestart();
            }));

            Options.Add("webListenPrefixes=", $"Comma-separated list of HTTP.sys listen prefixes (e.g., 'http://localhost/octopus')",
                v => QueueOperation(() =>
                {
                    AddOptionRequiringDatabase(async ct =>
                    {
                        var prefixes = v.Split(',', ';');
                        Logger.Information("Changing 'listen prefixes' from {OldValue} to {NewValue}.",
                            nodeWebPortalConfigurationStore.Value.GetListenPrefixes().ReadableJoin(), prefixes.ReadableJoin());
                        // Runs before SetListenPrefixes because it needs the old prefixes for
                        // comparison. It gets InitializeDatabaseIfRequired as a delegate, and the
                        // guard flag makes a repeat call harmless.
                        await letsEncryptModificationDetector.Value.DisableLetsEncryptIfRequired(
                            nodeWebPortalConfigurationStore.Value.GetListenPrefixes(),
                            prefixes,
                            InitializeDatabaseIfRequired,
                            ct);

                        nodeWebPortalConfigurationStore.Value.SetListenPrefixes(prefixes);
                        VoteForRestart();
                    });
                }));

            Options.Add("webForceSSL=", $"Whether SSL should be required (HTTP requests get redirected to HTTPS)",
                v => QueueOperation(() =>
                {
                    if (!bool.TryParse(v, out var desiredValue)) throw new ControlledFailureException("The value '" + v + "' is not valid. Valid values are true or false.");
                    Logger.Information("Changing 'force ssl' from {OldValue} to {NewValue}.", nodeWebPortalConfigurationStore.Value.GetForceSSL(), desiredValue);
                    // By this point TryParse has succeeded, so bool.Parse yields the same value as
                    // desiredValue.
                    nodeWebPortalConfigurationStore.Value.SetForceSSL(bool.Parse(v));
                    VoteForRestart();
                }));

            Options.Add("webMaxRequestBodySizeInBytes=", $"Maximum allowed size of any request body in bytes. When unspecified the maximum request body size is unlimited.",
                v => QueueOperation(() =>
                {
                    long? desiredValue;

                    // Blank input means unlimited and is stored as null. "1048576" becomes
                    // 1048576, while "1MB" throws.
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        desiredValue = null;
                    }
                    else
                    {
                        if (long.TryParse(v, out var val))
                        {
                            desiredValue = val;
                        }
                        else
                        {
                            throw new ControlledFailureException($"The value '{v}' is not a long integer. Use empty string for unlimited.");
                        }
                    }

                    // Null on either side is logged as "unlimited" instead of an empty value.
                    Logger.Information("Changing 'max request body size in bytes' from {OldValue} to {NewValue}.", nodeWebPortalConfigurationStore.Value.GetMaxRequestBodySizeInBytes()?.ToString() ?? "unlimited", desiredValue?.ToString() ?? "unlimited");
                    nodeWebPortalConfigurationStore.Value.SetMaxRequestBodySizeInBytes(desiredValue);
                    VoteForRestart();
                }));

            Options.Add("requestLoggingEnabled=", $"Whether to enable logging of web requests",
                v => QueueOperation(() =>
                {
                    if (!bool.TryParse(v, out var desiredValue)) throw new ControlledFailureException("The value '" + v + "' is not valid. Valid values are true or false.");
                    Logger.Information("Changing 'Web request logging enabled' from {OldValue} to {NewValue}.", nodeWebPortalConfigurationStore.Value.GetRequestLoggingEnabled(), desiredValue);
                    // Same pattern as webForceSSL: validated with TryParse, then the raw string is
                    // parsed again for the setter.
                    nodeWebPortalConfigurationStore.Value.SetRequestLoggingEnabled(bool.Parse(v));
                    VoteForRestart();
                }));

            Options.Add("customBundledPackageDirectory=", "A custom folder for getting packages (like Calamari) that are normally bundled with CalvaDor",
                v => QueueOperation(() =>
                {
                    // The branch only chooses the log message; the raw value, blank included, is
                    // passed to the setter in both cases.
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        Logger.Information("Reset bundled package directory to use bundled packages");
                    }
                    else
                    {
                        Logger.Information("Custom bundled package directory: {BundledPackageDirectory}", v);
                    }
                    bundledPackageStore.Value.SetCustomPackageDirectory(v);
                }));

            // Valid names are listed from the enum at registration time, so help text and error
            // message follow UpgradeNotificationMode automatically.
            Options.Add("upgradeNotification=", $"Modifies the visibility of the notification when upgrades are available. Valid values are {Enum.GetNames(typeof(UpgradeNotificationMode)).ReadableJoin()}.", (string v) => QueueOperation(() =>
            {
                // Case-insensitive match against enum names. Note that Enum.TryParse also accepts
                // numeric strings.
                if (!Enum.TryParse(v, true, out UpgradeNotificationMode notificationMode))
                {
                    throw new ControlledFailureException($"The value '{v}' is not valid. Valid values are {Enum.GetNames(typeof(UpgradeNotificationMode)).ReadableJoin()}.");
                }

                AddOptionRequiringDatabase(() =>
                {
                    var config = upgradeConfigurationStore.Value.Get();
                    Logger.Information("Changing upgrade notification mode from {OldValue} to {NewValue}.", config.NotificationMode, v);
                    config.ChangeNotificationMode(notificationMode);
                    upgradeConfigurationStore.Value.Update(config);
                });
            }));

            // Enumerating the Lazy here resolves every contributor while the command is
            // constructed, even if none of their options are used.
            foreach (var configureOptionContributor in configureCommandContributors.Value)
            {
                foreach (var option in configureOptionContributor.GetOptions())
                {
                    // foreach gives each iteration its own option variable, so every lambda
                    // invokes the contributor action it was registered for.
                    Options.Add(option.Prototype, option.Description,
                        v => QueueOperation(() =>
                        {
                            AddOptionRequiringDatabase(() =>
                            {
                                // Every contributed option runs in the database phase, after
                                // initialization and under the mutex, regardless of what it
                                // changes.
                                option.Action(v);
                                if (option.RequiresRestart) VoteForRestart();
                                if (option.IsCached) cachedConfigChangesMade = true;
                            });
                        }),
                        hide: option.Hide
                    );
                }
            }

            Options.Add("customextension=", "File path of a custom extension to load", _ => { });

            // Local function capturing process and Logger. Both cache-inactivity options route
            // here so validation and logging stay identical.
            void ConfigureCachePackageInactivityDays(string v)
            {
                if (!int.TryParse(v, out var desiredValue))
                    throw new ControlledFailureException("The value '" + v + "' is not valid. Please enter an integer.");

                Logger.Information(
                    "Changing 'days of inactivity before eviction of cache packages' from {OldValue} to {NewValue}.",
                    process.Value.DaysOfInactivityBeforeEvictionOfCachePackages, desiredValue);
                process.Value.SetDaysOfInactivityBeforeEvictionOfCachePackages(desiredValue);
            }
        }

        /// <summary>
        /// Toggles the telemetry document and records a permanent audit event in one ReadCommitted
        /// transaction, so both are committed together by the final Commit.
        /// </summary>
        void UpdateSendTelemetryConfiguration(Lazy<Core.RelationalStorage.IRawRelationalStore> rawRelationalStore, Lazy<IRawEventStore> rawEventStore, bool shouldSendTelemetry)
        {
            using var store = rawRelationalStore.Value.BeginTransaction("ConfigureCommand", IsolationLevel.ReadCommitted);
            // LoadRequired by the "telemetry" key means a missing document is an error, not a
            // silent default.
            var telemetryConfiguration = store.LoadRequired<Core.Model.Telemetry.TelemetryConfiguration>("telemetry");
            Logger.Information("Changing 'send telemetry' from {OldValue} to {NewValue}.", telemetryConfiguration.Enabled, shouldSendTelemetry);
            telemetryConfiguration.Enabled = shouldSendTelemetry;

            var @event = Event.Build(EventCategory.Permanent)
                   .Append("Telemetry Configuration was changed.")
                   .ForModel(telemetryConfiguration);

            // The event is stored through the same transaction object, before the update, so it is
            // covered by the same Commit.
            rawEventStore.Value.Store(store, @event);
            store.Update(telemetryConfiguration);
            store.Commit();
        }

        /// <summary>
        /// Base Start comes first; by the time it returns, queued operations have had their chance
        /// to add database actions to the list.
        /// </summary>
        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            // Initialization is attempted only when database actions exist and the flag is still
            // false, so file-only runs never connect.
            if (optionsRequiringDatabase.Any() && !isDatabaseInitialized)
            {
                Logger.Information("Some of the remaining configuration settings are stored in the database, going to try and initialize the database now");
                await InitializeDatabaseIfRequired(cancellationToken);
            }

            // Returning here avoids taking the cluster-wide mutex when nothing needs the database.
            if (optionsRequiringDatabase.Count <= 0)
                return;

            // The using declaration holds the mutex until Start returns, so the entire batch runs
            // without interleaving with other command-line runs holding the same name.
            using var commandLineClusterWideMutex = await clusterWideMutex.Value.Acquire(AbstractCommand.CommandLineClusterWideMutexName, cancellationToken);
            foreach (var optionFunction in optionsRequiringDatabase)
            {
                // Actions run one at a time in queue order; an exception stops the remaining ones.
                await optionFunction(cancellationToken);
            }
        }

        protected override void Completed()
        {
            base.Completed();
            // Only contributed options marked IsCached trigger this warning. The wait is expressed
            // in heartbeat seconds.
            if (cachedConfigChangesMade)
                Logger.Warning("These changes have updated values that the server nodes have cached. It may take around {HeartbeatDuration} seconds for the cached values to refresh.", CalvaDorNodeStatus.HeartBeatInterval.TotalSeconds);
        }

        /// <summary>
        /// Only records the action; nothing runs until Start iterates the list.
        /// </summary>
        void AddOptionRequiringDatabase(Func<CancellationToken, ValueTask> option)
        {
            optionsRequiringDatabase.Add(option);
        }

        /// <summary>
        /// Adapter for synchronous actions: ignores the token and returns an already completed
        /// ValueTask, so both kinds share one list.
        /// </summary>
        void AddOptionRequiringDatabase(Action option)
        {
            AddOptionRequiringDatabase(_ =>
            {
                option();
                return ValueTask.CompletedTask;
            });
        }

        /// <summary>
        /// Shared by Start and the listen-prefix detector. After the first success the flag
        /// short-circuits later calls; if an earlier step throws, the flag stays false.
        /// </summary>
        async ValueTask InitializeDatabaseIfRequired(CancellationToken cancellationToken)
        {
            if (isDatabaseInitialized)
            {
                return;
            }

            // Validates the configured connection string before any store initialization is
            // attempted.
            DatabaseCommand.AssertConnectionString(databaseConfiguration.Value.ExternalDatabaseConnectionString);
            await storeInitializer.Value.Initialize(cancellationToken);

            // Set only after Initialize completes, so a failed initialization is not treated as
            // done.
            isDatabaseInitialized = true;
        }
    }
}
