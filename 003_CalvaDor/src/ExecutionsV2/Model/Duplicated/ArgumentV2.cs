using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Duplicated;

/// <summary>
///This is a duplication of CalvaDor.Extensions.Deployments.Execution.Legacy.ArgumentV2.
///It was created to avoid errors while the migration to ExecutionsV2 is still going on.
///This is a temporary solution it is believed it can be removed after the migration, when the legacy namespace is deleted.
/// </summary>
[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ArgumentV2
{
    /// <summary>
    /// This is equivalent to setting a parameter bound to a variable
    /// </summary>
    public ArgumentV2(string name)
    {
        Name = name;
        // A null Value marks an argument bound to a variable, which differs from a literal.
        Value = null;
    }

    /// <summary>
    /// This is equivalent to setting a parameter bound to a literal
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public ArgumentV2(string name, string value)
    {
        Name = name;
        // A null literal becomes "", so only the name-only constructor leaves Value null.
        Value = value ?? "";
    }

    public string Name { get; }

    public string Value { get; }
}
