// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace Octopus.Data.Model.Cloning;

/// <summary>
/// Deep-copies one member value for the code the source generator writes: values that clone
/// themselves do so, collections are copied with their items cloned, and immutable values (strings,
/// value types, tiny types) are shared.
/// </summary>
public static class DeepCloning
{
    static readonly ConcurrentDictionary<Type, MethodInfo?> DeepCloneMethods = new();

    public static T Clone<T>(T value)
    {
        if (value is null) return value;
        return (T)CloneObject(value, typeof(T))!;
    }

    static object? CloneObject(object? value, Type declaredType)
    {
        if (value is null) return null;
        var type = value.GetType();
        if (IsImmutable(type)) return value;

        // A value that clones itself, as the generated classes do.
        var typedInterface = typeof(IDeepCloneable<>).MakeGenericType(type);
        if (typedInterface.IsAssignableFrom(type))
            return typedInterface.GetMethod(nameof(IDeepCloneable<object>.DeepClone))!.Invoke(value, null);
        foreach (var candidate in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDeepCloneable<>)))
        {
            if (declaredType.IsAssignableFrom(candidate.GetGenericArguments()[0]))
                return candidate.GetMethod(nameof(IDeepCloneable<object>.DeepClone))!.Invoke(value, null);
        }

        if (value is Array array)
        {
            var copy = (Array)array.Clone();
            var elementType = type.GetElementType()!;
            if (!IsImmutable(elementType) && array.Rank == 1)
            {
                for (var i = 0; i < copy.Length; i++)
                    copy.SetValue(CloneObject(array.GetValue(i), elementType), i);
            }
            return copy;
        }

        if (value is IDictionary dictionary && TryCreateLike(value, out var newDictionary) && newDictionary is IDictionary target)
        {
            var valueType = ElementTypes(type, typeof(IDictionary<,>))?[1] ?? typeof(object);
            foreach (DictionaryEntry entry in dictionary)
                target[entry.Key] = CloneObject(entry.Value, valueType);
            return target;
        }

        if (ElementTypes(type, typeof(ICollection<>)) is { } collectionTypes && value is IEnumerable items && TryCreateLike(value, out var newCollection))
        {
            var add = typeof(ICollection<>).MakeGenericType(collectionTypes[0]).GetMethod(nameof(ICollection<object>.Add))!;
            foreach (var item in items.Cast<object?>().ToList())
                add.Invoke(newCollection, new[] { CloneObject(item, collectionTypes[0]) });
            return newCollection;
        }

        // A public DeepClone() of its own (JSON tokens have one).
        var method = DeepCloneMethods.GetOrAdd(type, t => t.GetMethod("DeepClone", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null));
        if (method is not null && declaredType.IsAssignableFrom(method.ReturnType))
            return method.Invoke(value, null);

        // Anything else is taken to be immutable and is shared.
        return value;
    }

    static bool IsImmutable(Type type)
        => type.IsValueType
           || type == typeof(string)
           || type == typeof(Uri)
           || type == typeof(Type)
           || typeof(Delegate).IsAssignableFrom(type)
           || typeof(MemberInfo).IsAssignableFrom(type)
           || IsTinyType(type);

    static bool IsTinyType(Type? type)
    {
        for (; type is not null && type != typeof(object); type = type.BaseType)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Octopus.TinyTypes.TinyType<>))
                return true;
        }
        return false;
    }

    static Type[]? ElementTypes(Type type, Type genericInterface)
        => type.GetInterfaces().Concat(new[] { type })
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface)
            ?.GetGenericArguments();

    /// <summary>A new empty collection of the same type, keeping the original's comparer.</summary>
    static bool TryCreateLike(object value, out object? created)
    {
        var type = value.GetType();
        created = null;
        var comparer = type.GetProperty("Comparer", BindingFlags.Public | BindingFlags.Instance)?.GetValue(value);
        if (comparer is not null)
        {
            var withComparer = type.GetConstructor(new[] { comparer.GetType() })
                               ?? type.GetConstructors().FirstOrDefault(c => c.GetParameters() is { Length: 1 } p && p[0].ParameterType.IsInstanceOfType(comparer));
            if (withComparer is not null)
            {
                created = withComparer.Invoke(new[] { comparer });
                return true;
            }
        }

        var parameterless = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (parameterless is null) return false;
        created = parameterless.Invoke(null);
        return true;
    }
}
