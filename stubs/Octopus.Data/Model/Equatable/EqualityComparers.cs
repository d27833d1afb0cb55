// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model.Equatable;

/// <summary>Compares values of a type that has no value equality of its own (or not the one wanted).</summary>
public interface IStaticEqualityComparer<T>
{
    static abstract bool Equals(T x, T y);

    static abstract int GetHashCode(T obj);
}

/// <summary>
/// Makes the generated equality compare and hash the member it is placed on with
/// <typeparamref name="TComparer"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public sealed class EqualityComparerAttribute<TComparer, T> : Attribute where TComparer : IStaticEqualityComparer<T>
{
}
