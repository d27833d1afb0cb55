// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model.Equatable;

/// <summary>
/// Asks the source generator to write value equality for a partial class: IEquatable, Equals,
/// GetHashCode and the == and != operators, over every field and settable property.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
public sealed class GenerateIEquatableAttribute : Attribute
{
}

/// <summary>Makes the generated equality compare this member even where it would otherwise leave it out.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public sealed class IncludeInEqualsAttribute : Attribute
{
}
