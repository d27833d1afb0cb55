// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model.Cloning;

/// <summary>Something that can make a copy of itself that shares no mutable state with it.</summary>
public interface IDeepCloneable<out T>
{
    T DeepClone();
}

/// <summary>Makes deep copies of values of a type that cannot clone itself.</summary>
public interface IDeepCloner<T>
{
    static abstract T DeepClone(T input);
}

/// <summary>
/// Asks the source generator to write <c>DeepClone()</c> (and <see cref="IDeepCloneable{T}"/>)
/// for a partial class: every field and settable property is copied, and mutable ones are cloned.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
public sealed class GenerateIDeepCloneableAttribute : Attribute
{
}

/// <summary>
/// Marks an <see cref="IDeepCloner{T}"/> as the one the generated code uses for every member of
/// type T.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class DefaultDeepClonerAttribute : Attribute
{
}

/// <summary>Clones the member it is placed on with <typeparamref name="TCloner"/>.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public sealed class DeepClonerAttribute<TCloner, T> : Attribute where TCloner : IDeepCloner<T>
{
}

/// <summary>Makes the generated DeepClone copy this member even where it would otherwise leave it out.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public sealed class IncludeDeepCloneableAttribute : Attribute
{
}
