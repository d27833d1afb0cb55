// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Newtonsoft.Json;
using Octopus.Configuration;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace Octopus.Shared.Configuration.Instances;

/// <summary>A named instance of a program on this machine and the file that holds its settings.</summary>
public class ApplicationInstanceRecord
{
    public ApplicationInstanceRecord(string instanceName, string configurationFilePath)
    {
        InstanceName = instanceName;
        ConfigurationFilePath = configurationFilePath;
    }

    public string InstanceName { get; }
    public string ConfigurationFilePath { get; }

    /// <summary>
    /// The name the instance gets when none is given. The server goes by several names (CalvaDor,
    /// Octopus, OctopusDeploy, Server), and the migrator works on the server's instances, so all share one.
    /// </summary>
    public static string GetDefaultInstance(ApplicationName applicationName) => "OctopusServer";
}

/// <summary>The instance this process runs as: its name (none for a dynamic instance), its settings file and its settings.</summary>
public class ApplicationInstanceConfiguration
{
    public ApplicationInstanceConfiguration(string? instanceName, string? configurationPath, IKeyValueStore configuration, IWritableKeyValueStore writableConfiguration)
    {
        InstanceName = instanceName;
        ConfigurationPath = configurationPath;
        Configuration = configuration;
        WritableConfiguration = writableConfiguration;
    }

    public string? InstanceName { get; }
    public string? ConfigurationPath { get; }
    public IKeyValueStore Configuration { get; }
    public IWritableKeyValueStore WritableConfiguration { get; }
}

public interface IApplicationInstanceStore
{
    IList<ApplicationInstanceRecord> ListInstances();
    bool TryLoadInstanceDetails(string? instanceName, out ApplicationInstanceRecord? instanceRecord);
    void SaveInstance(ApplicationInstanceRecord instanceRecord);
    void DeleteInstance(ApplicationInstanceRecord instanceRecord);
}

/// <summary>
/// The server's instances on this machine, kept as one small JSON file per instance under the
/// machine-wide application data folder. Every name the server goes by, and the migrator (which works
/// on the server's instances), reads and writes this one list.
/// </summary>
public class ApplicationInstanceStore : IApplicationInstanceStore
{
    readonly IOctopusFileSystem fileSystem;

    public ApplicationInstanceStore(ApplicationName applicationName, IOctopusFileSystem fileSystem)
    {
        this.fileSystem = fileSystem;
    }

    string InstancesFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create),
        "CalvaDor", "Instances");

    string InstanceFile(string instanceName) => Path.Combine(InstancesFolder, fileSystem.RemoveInvalidFileNameChars(instanceName).ToLowerInvariant() + ".config");

    public IList<ApplicationInstanceRecord> ListInstances()
        => fileSystem.EnumerateFiles(InstancesFolder, "*.config")
            .Select(Read)
            .Where(r => r != null)
            .Select(r => r!)
            .OrderBy(r => r.InstanceName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    ApplicationInstanceRecord? Read(string file)
    {
        var stored = JsonConvert.DeserializeObject<StoredInstance>(fileSystem.ReadAllText(file));
        return stored?.Name == null || stored.ConfigurationFilePath == null ? null : new ApplicationInstanceRecord(stored.Name, stored.ConfigurationFilePath);
    }

    public bool TryLoadInstanceDetails(string? instanceName, out ApplicationInstanceRecord? instanceRecord)
    {
        instanceRecord = ListInstances().SingleOrDefault(i => string.Equals(i.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase));
        return instanceRecord != null;
    }

    public void SaveInstance(ApplicationInstanceRecord instanceRecord)
    {
        fileSystem.EnsureDirectoryExists(InstancesFolder);
        fileSystem.OverwriteFile(InstanceFile(instanceRecord.InstanceName),
            JsonConvert.SerializeObject(new StoredInstance { Name = instanceRecord.InstanceName, ConfigurationFilePath = instanceRecord.ConfigurationFilePath }, Formatting.Indented));
    }

    public void DeleteInstance(ApplicationInstanceRecord instanceRecord)
        => fileSystem.DeleteFile(InstanceFile(instanceRecord.InstanceName), DeletionOptions.TryThreeTimes);

    class StoredInstance
    {
        public string? Name { get; set; }
        public string? ConfigurationFilePath { get; set; }
    }
}

public interface IApplicationInstanceSelector
{
    ApplicationName ApplicationName { get; }

    /// <summary>The instance this process runs as; throws a <see cref="ControlledFailureException"/> when it cannot be found.</summary>
    ApplicationInstanceConfiguration Current { get; }

    ApplicationInstanceConfiguration GetCurrentInstance();

    bool CanLoadCurrentInstance();

    /// <summary>True once the current instance has been loaded; asking never loads it.</summary>
    bool CurrentInstanceIsLoaded { get; }
}

/// <summary>
/// Finds the instance the start-up request names, once, and keeps it for the life of the process.
/// A process started without an instance runs as the default instance (or the only one) of this
/// machine; when there is none, on the settings the configuration contributors give (environment
/// variables, the env file), if they give any.
/// </summary>
public class ApplicationInstanceSelector : IApplicationInstanceSelector
{
    readonly StartUpInstanceRequest startUpInstanceRequest;
    readonly IApplicationInstanceStore instanceStore;
    readonly IOctopusFileSystem fileSystem;
    readonly IEnumerable<IApplicationConfigurationContributor> configurationContributors;
    readonly object gate = new();
    ApplicationInstanceConfiguration? current;

    public ApplicationInstanceSelector(ApplicationName applicationName, StartUpInstanceRequest startUpInstanceRequest, IApplicationInstanceStore instanceStore, IOctopusFileSystem fileSystem)
        : this(applicationName, startUpInstanceRequest, instanceStore, fileSystem, Array.Empty<IApplicationConfigurationContributor>())
    {
    }

    public ApplicationInstanceSelector(ApplicationName applicationName, StartUpInstanceRequest startUpInstanceRequest, IApplicationInstanceStore instanceStore, IOctopusFileSystem fileSystem, IEnumerable<IApplicationConfigurationContributor> configurationContributors)
    {
        ApplicationName = applicationName;
        this.startUpInstanceRequest = startUpInstanceRequest;
        this.instanceStore = instanceStore;
        this.fileSystem = fileSystem;
        this.configurationContributors = configurationContributors;
    }

    public ApplicationName ApplicationName { get; }

    public ApplicationInstanceConfiguration Current => GetCurrentInstance();

    public bool CurrentInstanceIsLoaded
    {
        get
        {
            lock (gate)
            {
                return current != null;
            }
        }
    }

    public ApplicationInstanceConfiguration GetCurrentInstance()
    {
        lock (gate)
        {
            return current ??= LoadInstance();
        }
    }

    public bool CanLoadCurrentInstance()
    {
        try
        {
            GetCurrentInstance();
            return true;
        }
        catch (ControlledFailureException)
        {
            return false;
        }
    }

    ApplicationInstanceConfiguration LoadInstance()
    {
        switch (startUpInstanceRequest)
        {
            case StartUpRegistryInstanceRequest named:
                if (!instanceStore.TryLoadInstanceDetails(named.InstanceName, out var record) || record == null)
                    throw new ControlledFailureException($"Instance {named.InstanceName} of {ApplicationName} has not been configured on this machine. Available instances: {string.Join(", ", instanceStore.ListInstances().Select(i => i.InstanceName))}.");
                return FromFile(record.InstanceName, record.ConfigurationFilePath);
            case StartUpConfigFileInstanceRequest file:
                if (!fileSystem.FileExists(file.ConfigFile))
                    throw new ControlledFailureException($"The configuration file {file.ConfigFile} could not be found.");
                return FromFile(null, file.ConfigFile);
            default:
                var defaultName = ApplicationInstanceRecord.GetDefaultInstance(ApplicationName);
                if (instanceStore.TryLoadInstanceDetails(defaultName, out var defaultRecord) && defaultRecord != null)
                    return FromFile(defaultRecord.InstanceName, defaultRecord.ConfigurationFilePath);
                var instances = instanceStore.ListInstances();
                if (instances.Count == 1)
                    return FromFile(instances[0].InstanceName, instances[0].ConfigurationFilePath);
                if (instances.Count == 0 && TryLoadContributedConfiguration() is { } contributed)
                    return contributed;
                throw new ControlledFailureException(instances.Count == 0
                    ? $"There are no instances of {ApplicationName} configured on this machine. Please run the setup wizard, configure an instance using the command-line interface, specify a configuration file, or set the required environment variables."
                    : $"There is more than one instance of {ApplicationName} configured on this machine. Please pass --instance=INSTANCENAME when invoking this command. Available instances: {string.Join(", ", instances.Select(i => i.InstanceName))}.");
        }
    }

    /// <summary>The contributed settings, later contributors winning (environment variables over the env file); null when none gives any.</summary>
    ApplicationInstanceConfiguration? TryLoadContributedConfiguration()
    {
        var stores = configurationContributors
            .Select(c => c.LoadContributedConfiguration())
            .Where(s => s != null)
            .Select(s => s!)
            .Reverse()
            .ToList();
        if (stores.Count == 0)
            return null;

        var store = new ContributedKeyValueStore(stores);
        return new ApplicationInstanceConfiguration(null, null, store, store);
    }

    ApplicationInstanceConfiguration FromFile(string? instanceName, string configurationFile)
    {
        var store = new XmlFileKeyValueStore(fileSystem, configurationFile);
        return new ApplicationInstanceConfiguration(instanceName, fileSystem.GetFullPath(configurationFile), store, store);
    }
}

public interface IApplicationInstanceManager
{
    void CreateInstance(string instanceName, string configurationFile, string? homeDirectory = null);
    void DeleteInstance(string instanceName);
}

/// <summary>Adds instances to and removes them from this machine's list; the settings file of a new instance is created with its home folder.</summary>
public class ApplicationInstanceManager : IApplicationInstanceManager
{
    const string HomeDirectorySettingName = "Octopus.Home";

    readonly IApplicationInstanceStore instanceStore;
    readonly IOctopusFileSystem fileSystem;

    public ApplicationInstanceManager(IApplicationInstanceStore instanceStore, IOctopusFileSystem fileSystem)
    {
        this.instanceStore = instanceStore;
        this.fileSystem = fileSystem;
    }

    public void CreateInstance(string instanceName, string configurationFile, string? homeDirectory = null)
    {
        var fullPath = fileSystem.GetFullPath(configurationFile);
        if (instanceStore.TryLoadInstanceDetails(instanceName, out var existing) && existing != null)
            throw new ControlledFailureException($"An instance named {instanceName} already exists, using the configuration file {existing.ConfigurationFilePath}.");

        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory)) fileSystem.EnsureDirectoryExists(directory);
        if (!fileSystem.FileExists(fullPath))
        {
            var settings = new XmlFileKeyValueStore(fileSystem, fullPath);
            settings.Set(HomeDirectorySettingName, homeDirectory ?? directory);
            settings.Save();
        }

        instanceStore.SaveInstance(new ApplicationInstanceRecord(instanceName, fullPath));
    }

    public void DeleteInstance(string instanceName)
    {
        if (!instanceStore.TryLoadInstanceDetails(instanceName, out var record) || record == null)
            throw new ControlledFailureException($"Instance {instanceName} was not found.");
        instanceStore.DeleteInstance(record);
    }
}

/// <summary>
/// The settings of a process without an instance: read from the contributed stores (the first that
/// has a setting answers). There is no file behind them, so a setting changed here lasts only as
/// long as the process, and saving reports that nothing was saved.
/// </summary>
public class ContributedKeyValueStore : IWritableKeyValueStore
{
    readonly IReadOnlyList<IKeyValueStore> stores;
    readonly Dictionary<string, string?> changes = new(StringComparer.OrdinalIgnoreCase);

    public ContributedKeyValueStore(IReadOnlyList<IKeyValueStore> stores)
    {
        this.stores = stores;
    }

    public string? Get(string name, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        lock (changes)
        {
            if (changes.TryGetValue(name, out var changed)) return changed;
        }
        return stores.Select(s => s.Get(name, protectionLevel)).FirstOrDefault(v => v != null);
    }

    public TData Get<TData>(string name, TData defaultValue = default!, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        lock (changes)
        {
            if (changes.TryGetValue(name, out var changed))
            {
                if (string.IsNullOrWhiteSpace(changed)) return defaultValue;
                var type = Nullable.GetUnderlyingType(typeof(TData)) ?? typeof(TData);
                if (type == typeof(string)) return (TData)(object)changed;
                if (type.IsEnum) return (TData)Enum.Parse(type, changed, true);
                return (TData)System.ComponentModel.TypeDescriptor.GetConverter(type).ConvertFromInvariantString(changed)!;
            }
        }
        foreach (var store in stores)
        {
            if (store.Get(name, protectionLevel) != null)
                return store.Get(name, defaultValue, protectionLevel);
        }
        return defaultValue;
    }

    public bool Set(string name, string? value, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        lock (changes) changes[name] = value;
        return true;
    }

    public bool Set<TData>(string name, TData value, ProtectionLevel protectionLevel = ProtectionLevel.None)
        => Set(name, value switch
        {
            null => null,
            string text => text,
            bool b => b ? "True" : "False",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => JsonConvert.SerializeObject(value)
        }, protectionLevel);

    public bool Remove(string name) => Set(name, null);

    public bool Save() => false;
}
