// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel;
using System.Reflection;

namespace Octopus.Shared.Util;

/// <summary>How a model type is named in event and audit messages, and what its attributes say.</summary>
public static class TypeExtensions
{
    /// <summary>
    /// The name a [DisplayName] attribute gives the type ("Project Group"), else the type's own
    /// name without any generic arity suffix.
    /// </summary>
    public static string DisplayName(this Type type)
    {
        var attribute = type.GetCustomAttribute<DisplayNameAttribute>(inherit: true);
        if (!string.IsNullOrWhiteSpace(attribute?.DisplayName))
            return attribute.DisplayName;

        var name = type.Name;
        var tick = name.IndexOf('`');
        return tick < 0 ? name : name[..tick];
    }

    /// <summary>True when the type (or a base type) carries the attribute.</summary>
    public static bool IsDecoratedWith<TAttribute>(this Type type) where TAttribute : Attribute
        => type.IsDefined(typeof(TAttribute), inherit: true);
}
