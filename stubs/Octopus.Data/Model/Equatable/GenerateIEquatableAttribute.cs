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

/// <summary>Makes equality compare (and hash) the member it is placed on with <typeparamref name="TComparer"/>.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public sealed class EqualityComparerAttribute<TComparer, T> : Attribute where TComparer : IStaticEqualityComparer<T>
{
}

/// <summary>Equality and hashing of <typeparamref name="T"/> as static members, so a comparer is named by its type alone.</summary>
public interface IStaticEqualityComparer<T>
{
    static abstract bool Equals(T? x, T? y);
    static abstract int GetHashCode(T obj);
}
