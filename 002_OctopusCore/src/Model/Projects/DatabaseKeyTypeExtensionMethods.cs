using System;
using Octopus.Core.Model.Variables;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects;

public static class DatabaseKeyTypeExtensionMethods
{
    /// <summary>
    /// Turns a stored string id into the key type its documents are loaded by: plain strings, string
    /// tiny types, and the database ids of variable sets and deployment settings. Any other key type
    /// throws.
    /// </summary>
    public static TKey ConvertToDatabaseKeyType<TKey>(this string value)
    {
        object key = typeof(TKey) switch
        {
            var t when t == typeof(string) => value,
            var t when typeof(TinyType<string>).IsAssignableFrom(t) => TinyType<string>.Create(t, value),
            var t when t.IsAssignableFrom(typeof(VariableSetDatabaseId)) => new VariableSetDatabaseId(value),
            var t when t.IsAssignableFrom(typeof(DeploymentSettingsDatabaseId)) => new DeploymentSettingsDatabaseId(value),
            _ => throw new ArgumentException($"Unable to convert '{value}' to a '{typeof(TKey).Name}'")
        };
        return (TKey)key;
    }
}
