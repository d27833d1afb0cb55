using Octopus.Data.Model;
using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

/// <summary>
/// A variable that an endpoint, an account or an action container contributes: a name, a value and
/// the kind of the value. A sensitive value is masked wherever the variable is written out.
/// </summary>
public class Variable
{
    public Variable(string name, string? value) : this(name, value, VariableType.String)
    {
    }

    public Variable(string name, string? value, VariableType type)
    {
        Name = name;
        Value = value;
        Type = type;
    }

    /// <summary>
    /// A secret contributes its plain value as a sensitive variable; a missing secret contributes null.
    /// </summary>
    public Variable(string name, SensitiveString? value) : this(name, value?.Value, VariableType.Sensitive)
    {
    }

    public string Name { get; }

    public string? Value { get; }

    public VariableType Type { get; }

    public bool IsSensitive => Type == VariableType.Sensitive;

    /// <summary>
    /// When set, the variable is added only where no variable of the same name is there yet.
    /// </summary>
    public bool ContributeIfNotPresent { get; init; }

    public override string ToString() => IsSensitive ? $"{Name} = ********" : $"{Name} = {Value}";
}
