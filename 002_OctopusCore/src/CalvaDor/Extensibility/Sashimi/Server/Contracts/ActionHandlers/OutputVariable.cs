using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// A variable that a step wrote for the steps after it: its name, its value and whether the value
/// is sensitive.
/// </summary>
[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class OutputVariable
{
    public OutputVariable(string name, string? value, bool isSensitive = false)
    {
        Name = name;
        Value = value;
        IsSensitive = isSensitive;
    }

    public string Name { get; }

    public string? Value { get; }

    public bool IsSensitive { get; }

    public override string ToString() => IsSensitive ? $"{Name} = ********" : $"{Name} = {Value}";
}
