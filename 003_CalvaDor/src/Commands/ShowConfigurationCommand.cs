/*
 * Exports the current instance's server configuration, either to a file or to the console, as XML,
 * flat JSON or hierarchical JSON. Start checks the requested format and picks a key-value store
 * for the output. CollectConfigurationSettings then reads each settings section from the
 * instance's writable configuration and writes it into that store through the matching writable
 * configuration type. Node properties, the license and the values from each settings provider come
 * from the database or from the providers. A failure there is logged to the log file and leaves
 * the value null or missing instead of stopping the export. The store is saved once, at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Installation;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Services;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands;

public class ShowConfigurationCommand : AbstractStandardCommand
{
    /// <summary>
    /// Format names are matched case-insensitively everywhere in this class, so "xml" or "JSON" are
    /// accepted too.
    /// </summary>
    static readonly string XmlFormat = "XML";
    static readonly string JsonFormat = "json";
    static readonly string JsonHierarchicalFormat = "json-hierarchical";
    static readonly string[] SupportedFormats = new[] { XmlFormat, JsonFormat, JsonHierarchicalFormat };
    readonly Lazy<IEnumerable<IConfigurationSettingsProvider>> configProviders;
    readonly IOctopusFileSystem fileSystem;
    readonly Lazy<IWatchdog> watchdog;
    readonly Lazy<IRawRelationalStore> storageEngine;
    private readonly ILogFileOnlyLogger logFileOnlyLogger;
    /// <summary>
    /// Null unless --file is given. A null or whitespace value sends the output to
    /// Console.WriteLine instead of a file.
    /// </summary>
    string file;
    string format = XmlFormat;

    public ShowConfigurationCommand(IApplicationInstanceSelector instanceSelector,
        Lazy<IEnumerable<IConfigurationSettingsProvider>> configProviders,
        IOctopusFileSystem fileSystem,
        Lazy<IWatchdog> watchdog,
        Lazy<IRawRelationalStore> storageEngine,
        ILogger logger,
        ILogFileOnlyLogger logFileOnlyLogger)
        : base(instanceSelector, logger, logFileOnlyLogger)
    {
        this.configProviders = configProviders;
        this.fileSystem = fileSystem;
        this.watchdog = watchdog;
        this.storageEngine = storageEngine;
        this.logFileOnlyLogger = logFileOnlyLogger;

        Options.Add("file=", "Exports the server configuration to a file. If not specified output goes to the console", v => file = v);
        // The help text is built at construction time, so it shows the initial value of format,
        // which is XmlFormat.
        Options.Add("format=", "The format of the output (" + string.Join(",", SupportedFormats) + "); defaults to " + format, v => format = v);
    }

    public override bool SuppressConsoleLogging => true;

    protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        // Validation runs before any store is created, so an unsupported format fails without
        // writing a file or touching the console.
        if (!SupportedFormats.Contains(format, StringComparer.OrdinalIgnoreCase))
        {
            throw new ControlledFailureException($"The format '{format}' is not supported. Try {string.Join(" or ", SupportedFormats)}.");
        }

        DictionaryKeyValueStore outputFile;
        if (string.Equals(format, XmlFormat, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                EnsureXmlConfigExists(file);
                outputFile = new XmlFileKeyValueStore(fileSystem, file, false, true);
            }
            else
            {
                outputFile = new XmlConsoleKeyValueStore(Console.WriteLine);
            }
        }
        else if (string.Compare(format.Substring(0, 4), JsonFormat, StringComparison.OrdinalIgnoreCase) == 0)
        {
            var hierarchicalJson = string.Equals(format, JsonHierarchicalFormat, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(file))
            {
                if (hierarchicalJson)
                    outputFile = new JsonHierarchicalFileKeyValueStore(file, fileSystem, false, true);
                else
                    outputFile = new JsonFileKeyValueStore(file, fileSystem, false, true);
            }
            else
            {
                if (hierarchicalJson)
                    outputFile = new JsonHierarchicalConsoleKeyValueStore(Console.WriteLine);
                else
                    outputFile = new JsonConsoleKeyValueStore(Console.WriteLine);
            }
        }
        else
        {
            throw new ControlledFailureException($"The format '{format}' is not supported. Try {string.Join(" or ", SupportedFormats)}.");
        }

        // Save is called only once, after every value has been set. If collection throws, Save is
        // never reached.
        await CollectConfigurationSettings(outputFile, cancellationToken);

        outputFile.Save();
    }

    async Task CollectConfigurationSettings(DictionaryKeyValueStore outputStore, CancellationToken cancellationToken)
    {
        // Values are read from the instance's own configuration store and written to the separate
        // output store. Each section below pairs a reading configuration over configStore with a
        // writable one over outputStore.
        var configStore = instanceSelector.Current.WritableConfiguration;

        var communicationsConfig = new CommunicationsConfiguration(configStore);
        var writableCommunicationsConfig = new WritableCommunicationsConfiguration(outputStore);
        writableCommunicationsConfig.SetServicesPort(communicationsConfig.ServicesPort);
        writableCommunicationsConfig.SetWebSocketPrefix(communicationsConfig.WebSocketPrefix);

        var storageConfig = new CalvaDorStorageConfiguration(configStore);
        outputStore.Set("Octopus.Storage.ExternalDatabaseConnectionString", storageConfig.ExternalDatabaseConnectionString);
        outputStore.Set("CalvaDor.NodeName", storageConfig.ServerNodeName);
        // Both values are null when the node record is missing or the database read fails.
        var (maxConcurrentTasks, maintenanceMode) = await LoadNodeProperties(storageConfig.ServerNodeName, cancellationToken);
        outputStore.Set("CalvaDor.TaskCap", maxConcurrentTasks);
        outputStore.Set("CalvaDor.MaintenanceMode", maintenanceMode);

        var homeConfig = new HomeConfiguration(ApplicationName.Octopus, configStore, instanceSelector);
        // Deployment process settings are resolved against the home configuration, so homeConfig
        // must be built first.
        var deploymentProcessConfig = new DeploymentProcessConfiguration(configStore, homeConfig);
        var writableHomeConfig = new WritableHomeConfiguration(ApplicationName.Octopus, outputStore, instanceSelector);
        writableHomeConfig.SetHomeDirectory(homeConfig.HomeDirectory);
        writableHomeConfig.SetCacheDirectory(homeConfig.CacheDirectory);

        var writableDeploymentProcessConfig = new WritableDeploymentProcessConfiguration(outputStore, writableHomeConfig);
        writableDeploymentProcessConfig.SetDaysOfInactivityBeforeEvictionOfCachePackages(deploymentProcessConfig.DaysOfInactivityBeforeEvictionOfCachePackages);
        writableDeploymentProcessConfig.SetLowDiskSpaceThresholdGigabytes(deploymentProcessConfig.LowDiskSpaceThresholdGigabytes);
        writableDeploymentProcessConfig.SetMaxConcurrentTasks(deploymentProcessConfig.MaxConcurrentTasks);

        var bundledPackageStoreConfig = new BundledPackageStoreConfiguration(configStore);
        var writableBundledPackageStoreConfiguration = new WritableBundledPackageStoreConfiguration(outputStore);
        writableBundledPackageStoreConfiguration.SetCustomPackageDirectory(bundledPackageStoreConfig.CustomPackageDirectory);

        watchdog.Value.GetConfiguration().WriteTo(outputStore);

        new BuiltInWorkerConfiguration(configStore).CopyToExcludingPassword(outputStore);

        // The license is written as a base64 string, or null if it could not be loaded.
        outputStore.Set("CalvaDor.License", await LoadLicense(cancellationToken));

        // One try covers the whole loop. A failing provider stops the providers after it, but
        // values already written stay in the output.
        try
        {
            foreach (var configurationSettingsProvider in configProviders.Value)
            {
                var settings = await configurationSettingsProvider.GetConfigurationValues(cancellationToken);

                foreach (var setting in settings)
                {
                    outputStore.Set(setting.Key, setting.Value);
                }
            }
        }
        catch (Exception ex)
        {
            logFileOnlyLogger.Error(ex, "Failed to load configuration settings from configurationSettingsContributors, probably due to issues connecting to the database.");
        }
    }

    /// <summary>
    /// Reads the current license record in a ReadCommitted transaction and returns its text as
    /// base64 of its UTF-8 bytes. Returns null when there is no record or when the database call
    /// throws; the exception is logged only to the log file.
    /// </summary>
    async Task<string?> LoadLicense(CancellationToken cancellationToken)
    {
        try
        {
            using var transaction = await storageEngine.Value.BeginTransactionAsync("ShowConfigurationCommand", cancellationToken, IsolationLevel.ReadCommitted);
            var license = transaction.Load<License>(License.CurrentId);
            if (license != null)
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(license.LicenseText));
        }
        catch (Exception ex)
        {
            logFileOnlyLogger.Error(ex, "Failed to load license from database.");
        }
        return null;
    }

    /// <summary>
    /// Loads the node record whose id is built from nodeName and returns its task cap and
    /// maintenance flag. Returns (null, null) when the record is absent or the database call
    /// throws.
    /// </summary>
    async Task<(int? maxConcurrentTasks, bool? maintenanceMode)> LoadNodeProperties(string nodeName, CancellationToken cancellationToken)
    {
        try
        {
            using var transaction = await storageEngine.Value.BeginTransactionAsync("ShowConfigurationCommand", cancellationToken, IsolationLevel.ReadCommitted);
            var serverNode = transaction.Load<Octopus.Core.Model.Clustering.CalvaDorNode>(Octopus.Core.Model.Clustering.CalvaDorNode.BuildId(nodeName));
            if (serverNode != null)
                return (serverNode.MaxConcurrentTasks, serverNode.IsInMaintenanceMode);
        }
        catch (Exception ex)
        {
            logFileOnlyLogger.Error(ex, "Failed to load calvador node from database.");
        }
        return (null, null);
    }

    /// <summary>
    /// Creates the parent directory, and the file itself if it is absent, with an empty
    /// octopus-settings root. This gives the XML store a document to open. An existing file is left
    /// as it is, so its current contents are kept.
    /// </summary>
    void EnsureXmlConfigExists(string configurationFile)
    {
        var parent = Path.GetDirectoryName(configurationFile);
        fileSystem.EnsureDirectoryExists(parent);

        if (!fileSystem.FileExists(configurationFile))
        {
            fileSystem.OverwriteFile(configurationFile, "<?xml version='1.0' encoding='UTF-8' ?><octopus-settings></octopus-settings>");
        }
    }
}
