using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// A service message that a script wrote and that the server acts on: its name and its properties.
/// </summary>
[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ScriptOutputAction
{
    public ScriptOutputAction(string name, IDictionary<string, string> properties)
    {
        Name = name;
        Properties = properties;
    }

    public string Name { get; }

    public IDictionary<string, string> Properties { get; }

    public bool ContainsPropertyWithValue(string propertyName)
        => Properties.TryGetValue(propertyName, out var value) && !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// The comma-separated values of a property, trimmed, without empty ones; none when the property
    /// is not there.
    /// </summary>
    public string[] GetStrings(string propertyName, params char[] separators)
    {
        if (!Properties.TryGetValue(propertyName, out var value) || string.IsNullOrWhiteSpace(value))
            return [];

        return value.Split(separators.Length == 0 ? [','] : separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The value of a property that the message must carry with a value; throws when it is missing
    /// or empty.
    /// </summary>
    public string GetRequiredProperty(string propertyName)
    {
        var value = GetRequiredPropertyAllowEmpty(propertyName);
        if (string.IsNullOrEmpty(value))
            throw new InvalidOperationException($"The service message '{Name}' has no value for its required property '{propertyName}'.");
        return value;
    }

    /// <summary>
    /// The value of a property that the message must carry, which may be empty; throws when it is
    /// missing.
    /// </summary>
    public string GetRequiredPropertyAllowEmpty(string propertyName)
    {
        if (!Properties.TryGetValue(propertyName, out var value) || value is null)
            throw new InvalidOperationException($"The service message '{Name}' is missing its required property '{propertyName}'.");
        return value;
    }

    /// <summary>
    /// The value of a property, or null when the message does not carry it.
    /// </summary>
    public string? GetOptionalProperty(string propertyName)
        => Properties.TryGetValue(propertyName, out var value) ? value : null;

    public override string ToString() => Name;
}
