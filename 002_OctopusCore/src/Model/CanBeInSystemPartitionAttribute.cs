/*
 * Marks classes or structs and reports whether a type carries the mark. Each type's answer is
 * cached in a shared concurrent dictionary, so reflection runs once per type rather than on every
 * query.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Octopus.Core.Model;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class CanBeInSystemPartitionAttribute : Attribute
{
    static readonly ConcurrentDictionary<Type, bool> IsDefinedLookup = new ConcurrentDictionary<Type, bool>();

    public static bool IsDefinedFor<T>()
    {
        return IsDefinedFor(typeof(T));
    }

    public static bool IsDefinedFor(Type type)
    {
        return IsDefinedLookup.GetOrAdd(type, t => t.GetCustomAttribute<CanBeInSystemPartitionAttribute>() != null);
    }
}
