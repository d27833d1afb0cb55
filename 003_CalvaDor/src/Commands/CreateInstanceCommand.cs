/*
 * Registers a named application instance that points at a configuration file, using the
 * --instance, --config, --home and --serverNodeName options. The constructor binds each option to
 * a field, and instanceName starts out as the default instance name. Start checks the fields and
 * resolves the config path to a full path. If the instance already exists over the same file, it
 * backs that file up first. It then creates the instance through the instance manager and writes a
 * server node name last.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands;

public class CreateInstanceCommand : AbstractCommand
{
    readonly ILogger logger;
    readonly IOctopusFileSystem fileSystem;
    readonly IApplicationInstanceManager instanceManager;
    readonly IApplicationInstanceStore instanceStore;
    readonly Lazy<IWritableServerNodeNameConfiguration> serverNodeNameConfig;
    string instanceName;
    string config;
    string home;
    string? serverNodeName;

    public CreateInstanceCommand(ILogger logger,
        IOctopusFileSystem fileSystem,
        IApplicationInstanceManager instanceManager,
        IApplicationInstanceStore instanceStore,
        Lazy<IWritableServerNodeNameConfiguration> serverNodeNameConfig,
        ILogFileOnlyLogger logFileOnlyLogger) : base(logFileOnlyLogger)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        this.instanceManager = instanceManager;
        this.instanceStore = instanceStore;
        this.serverNodeNameConfig = serverNodeNameConfig;
        // The default name serves as the starting value of instanceName and also appears in the
        // --instance help text, so a run without --instance creates the default instance.
        var defaultInstance = ApplicationInstanceRecord.GetDefaultInstance(global::Octopus.Shared.Configuration.ApplicationName.CalvaDor);

        instanceName = defaultInstance;
        Options.Add("instance=", "Name of the instance to create. If not supplied, creates an instance called " + defaultInstance + ".", v => instanceName = v, false);

        Options.Add("config=", "Path to configuration file to create", v => { config = v; }, false);

        Options.Add("home=", "[Optional] Path to the home directory - defaults to the same directory as the config file", v => { home = v; }, false);
        
        Options.Add("serverNodeName=", "[Optional] Unique Server Node name for a clustered environment - defaults to the machine name", v => { serverNodeName = v; }, false);
    }

    protected override async Task Start(ICommandRuntime commandRuntime,
        CancellationToken cancellationToken)
    {
        // Start has no asynchronous work; awaiting a completed task only keeps the async
        // signature.
        await Task.CompletedTask;

        if (string.IsNullOrWhiteSpace(config))
            throw new ControlledFailureException("No configuration file was specified. Please use the --config parameter to specify a configuration file path.");

        if (string.IsNullOrWhiteSpace(instanceName))
            throw new ControlledFailureException("No instance name specified. Please use the --instance parameter to specify the name.");

        // The path must be made absolute before the comparison below. Otherwise a relative path
        // such as ./app.config would never match the stored absolute path, and no backup would be
        // taken.
        config = fileSystem.GetFullPath(config);

        if (instanceStore.TryLoadInstanceDetails(instanceName, out var existingInstanceDetails))
        {
            logger.Warning("Instance {InstanceName} already exists, using config file {ConfigurationFilePath}. Overwriting instance.", instanceName, existingInstanceDetails.ConfigurationFilePath);

            // A backup is taken only when the stored path equals the new one, ignoring case, and
            // that file still exists. Pointing the instance at a different file leaves the old
            // file alone. For example, C:\Data\app.config is copied to C:\Data\app.config.bak.
            if (string.Equals(config, existingInstanceDetails.ConfigurationFilePath, StringComparison.OrdinalIgnoreCase) && fileSystem.FileExists(existingInstanceDetails.ConfigurationFilePath))
            {
                var backupPath = existingInstanceDetails.ConfigurationFilePath + ".bak";
                fileSystem.CopyFile(existingInstanceDetails.ConfigurationFilePath, backupPath, 3);
                logger.Warning("A backup of the existing config was created at {BackupPath}.", backupPath);
            }
        }

        // home is still null when --home was not given and is passed through as is.
        instanceManager.CreateInstance(instanceName, config, home);

        // This checks IsNullOrEmpty, not IsNullOrWhiteSpace, so a whitespace-only name is stored
        // as given. The lazy configuration is first resolved here, after the instance has been
        // created.
        if (!string.IsNullOrEmpty(serverNodeName))
        {
            logger.Information("Setting server node name to {ServerNodeName}", serverNodeName);
            serverNodeNameConfig.Value.SetServerNodeName(serverNodeName);
        }
        else
        {
            logger.Information("Defaulting server node name to {MachineName}", Environment.MachineName);
            serverNodeNameConfig.Value.SetServerNodeName(Environment.MachineName);
        }
    }
}
