// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Shared.Startup;

namespace Octopus.Shared.Configuration.EnvironmentVariableMappings;

/// <summary>An environment variable the program reads settings from; a sensitive one is never written to a log.</summary>
public sealed class EnvironmentVariable : IEquatable<EnvironmentVariable>
{
    EnvironmentVariable(string name, bool isSensitive, string? sensitiveDescription)
    {
        Name = name;
        IsSensitive = isSensitive;
        SensitiveDescription = sensitiveDescription;
    }

    public string Name { get; }
    public bool IsSensitive { get; }

    /// <summary>How a sensitive value is named in messages instead of showing it ("master key").</summary>
    public string? SensitiveDescription { get; }

    public static EnvironmentVariable PlaintText(string name) => new(name, false, null);

    public static EnvironmentVariable Sensitive(string name, string description) => new(name, true, description);

    public bool Equals(EnvironmentVariable? other) => other != null && string.Equals(Name, other.Name, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as EnvironmentVariable);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Name);
    public override string ToString() => Name;
}

/// <summary>Turns the values of environment variables into the values of configuration settings.</summary>
public interface IMapEnvironmentValuesToConfigItems
{
    HashSet<EnvironmentVariable> SupportedEnvironmentVariables { get; }

    void SetEnvironmentValues(Dictionary<string, string> variableNamesToValues);

    /// <summary>The setting's value from the environment, or null when the environment does not give it.</summary>
    string? GetConfigurationValue(string configurationSettingName);
}

/// <summary>
/// The mapping for one program: the settings it can give, the variables that must all be set
/// once any is, and the optional ones. Subclasses map each setting to its variables.
/// </summary>
public abstract class MapsEnvironmentValuesToConfigItems : IMapEnvironmentValuesToConfigItems
{
    readonly ILogFileOnlyLogger log;
    readonly string[] supportedConfigurationKeys;
    readonly EnvironmentVariable[] requiredEnvironmentVariables;

    protected MapsEnvironmentValuesToConfigItems(ILogFileOnlyLogger log, string[] supportedConfigurationKeys, EnvironmentVariable[] requiredEnvironmentVariables, EnvironmentVariable[] optionalEnvironmentVariables)
    {
        this.log = log;
        this.supportedConfigurationKeys = supportedConfigurationKeys;
        this.requiredEnvironmentVariables = requiredEnvironmentVariables;
        SupportedEnvironmentVariables = new HashSet<EnvironmentVariable>(requiredEnvironmentVariables.Concat(optionalEnvironmentVariables));
        EnvironmentValues = SupportedEnvironmentVariables.ToDictionary(v => v.Name, _ => (string?)null);
    }

    public HashSet<EnvironmentVariable> SupportedEnvironmentVariables { get; }

    /// <summary>The value of each supported variable by its name (null when it is not set).</summary>
    protected Dictionary<string, string?> EnvironmentValues { get; }

    public void SetEnvironmentValues(Dictionary<string, string> variableNamesToValues)
    {
        foreach (var variable in SupportedEnvironmentVariables)
        {
            variableNamesToValues.TryGetValue(variable.Name, out var value);
            EnvironmentValues[variable.Name] = value;
            if (value != null)
                log.Information(variable.IsSensitive
                    ? $"The {variable.SensitiveDescription ?? variable.Name} was read from the environment variable {variable.Name}"
                    : $"The environment variable {variable.Name} is set to '{value}'");
        }

        var given = requiredEnvironmentVariables.Where(v => !string.IsNullOrWhiteSpace(EnvironmentValues[v.Name])).ToList();
        if (given.Count > 0 && given.Count < requiredEnvironmentVariables.Length)
        {
            var missing = requiredEnvironmentVariables.Except(given).Select(v => v.Name);
            throw new ControlledFailureException("These environment variables must be set together; missing: " + string.Join(", ", missing));
        }
    }

    public string? GetConfigurationValue(string configurationSettingName)
    {
        if (!supportedConfigurationKeys.Contains(configurationSettingName, StringComparer.Ordinal)) return null;
        return MapConfigurationValue(configurationSettingName);
    }

    protected abstract string? MapConfigurationValue(string configurationSettingName);
}

public interface IEnvironmentVariableReader
{
    /// <summary>The variable's value in this process's environment, or null when it is not set.</summary>
    string? Get(string variableName);
}

public class EnvironmentVariableReader : IEnvironmentVariableReader
{
    public string? Get(string variableName) => Environment.GetEnvironmentVariable(variableName);
}
