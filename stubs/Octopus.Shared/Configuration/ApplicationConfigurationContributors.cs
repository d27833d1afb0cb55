// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Configuration;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;

namespace Octopus.Shared.Configuration;

/// <summary>
/// Gives settings from outside a settings file (environment variables, an env file), for a process
/// started without an instance: null when it has none to give.
/// </summary>
public interface IApplicationConfigurationContributor
{
    IKeyValueStore? LoadContributedConfiguration();
}

/// <summary>Finds the env file of the program: "octopus.env" in the program's folder, when there is one.</summary>
public interface IEnvFileLocator
{
    string? LocateEnvFile();
}

public class EnvFileLocator : IEnvFileLocator
{
    public const string EnvFileName = "octopus.env";

    public string? LocateEnvFile()
    {
        var path = Path.Combine(AppContext.BaseDirectory, EnvFileName);
        return File.Exists(path) ? path : null;
    }
}

/// <summary>The settings that the environment variables the program knows (its mappings) map to.</summary>
public class EnvironmentConfigurationContributor : IApplicationConfigurationContributor
{
    readonly IEnvironmentVariableReader reader;
    readonly IEnumerable<IMapEnvironmentValuesToConfigItems> mappers;

    public EnvironmentConfigurationContributor(IEnvironmentVariableReader reader, IEnumerable<IMapEnvironmentValuesToConfigItems> mappers)
    {
        this.reader = reader;
        this.mappers = mappers;
    }

    public IKeyValueStore? LoadContributedConfiguration()
    {
        var mapperList = mappers.ToList();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var variable in mapperList.SelectMany(m => m.SupportedEnvironmentVariables))
        {
            var value = reader.Get(variable.Name);
            if (value != null) values[variable.Name] = value;
        }
        return MappedConfiguration.From(mapperList, values);
    }
}

/// <summary>The settings that the variables of the env file ("NAME=value" lines, '#' for comments) map to.</summary>
public class EnvFileConfigurationContributor : IApplicationConfigurationContributor
{
    readonly IEnvFileLocator locator;
    readonly IEnumerable<IMapEnvironmentValuesToConfigItems> mappers;

    public EnvFileConfigurationContributor(IEnvFileLocator locator, IEnumerable<IMapEnvironmentValuesToConfigItems> mappers)
    {
        this.locator = locator;
        this.mappers = mappers;
    }

    public IKeyValueStore? LoadContributedConfiguration()
    {
        var path = locator.LocateEnvFile();
        if (path == null) return null;

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            var equals = line.IndexOf('=');
            if (equals <= 0) continue;
            var value = line[(equals + 1)..].Trim();
            if (value.Length >= 2 && (value[0] == '"' && value[^1] == '"' || value[0] == '\'' && value[^1] == '\''))
                value = value[1..^1];
            values[line[..equals].Trim()] = value;
        }
        return MappedConfiguration.From(mappers.ToList(), values);
    }
}

/// <summary>A read-only store answering each setting from the first mapping that maps it.</summary>
class MappedConfiguration : IKeyValueStore
{
    readonly IReadOnlyList<IMapEnvironmentValuesToConfigItems> mappers;

    MappedConfiguration(IReadOnlyList<IMapEnvironmentValuesToConfigItems> mappers)
    {
        this.mappers = mappers;
    }

    /// <summary>Null when none of the variables the mappings know was given.</summary>
    public static IKeyValueStore? From(IReadOnlyList<IMapEnvironmentValuesToConfigItems> mappers, Dictionary<string, string> values)
    {
        if (values.Count == 0) return null;
        foreach (var mapper in mappers)
            mapper.SetEnvironmentValues(values);
        return new MappedConfiguration(mappers);
    }

    public string? Get(string name, ProtectionLevel protectionLevel = ProtectionLevel.None)
        => mappers.Select(m => m.GetConfigurationValue(name)).FirstOrDefault(v => v != null);

    public TData Get<TData>(string name, TData defaultValue = default!, ProtectionLevel protectionLevel = ProtectionLevel.None)
    {
        var text = Get(name, protectionLevel);
        if (text == null) return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(TData)) ?? typeof(TData);
        if (type == typeof(string)) return (TData)(object)text;
        var converter = System.ComponentModel.TypeDescriptor.GetConverter(type);
        return (TData)converter.ConvertFromInvariantString(text)!;
    }

    /// <summary>These settings come from the environment variables the server started with: they cannot be changed here.</summary>
    public bool Set(string name, string? value, ProtectionLevel protectionLevel = ProtectionLevel.None) => false;

    public bool Set<TData>(string name, TData value, ProtectionLevel protectionLevel = ProtectionLevel.None) => false;
}
