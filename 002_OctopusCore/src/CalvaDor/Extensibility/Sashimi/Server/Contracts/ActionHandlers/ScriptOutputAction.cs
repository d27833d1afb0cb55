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

    public override string ToString() => Name;
}
