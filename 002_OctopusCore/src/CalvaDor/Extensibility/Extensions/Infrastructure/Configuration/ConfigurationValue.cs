/*
 * Holds one setting of type T under its key with a description and portal-summary and restart
 * flags; IConfigurationValue reads the same value untyped.
 */
using Octopus.Data.Model;

namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// A setting of type <typeparamref name="T"/>; a <see cref="SensitiveString"/> value is a secret.
/// </summary>
public class ConfigurationValue<T> : IConfigurationValue
{
    public ConfigurationValue(string key, T value, bool showInPortalSummary = true, string? description = null, bool requiresRestart = false)
    {
        Key = key;
        Value = value;
        ShowInPortalSummary = showInPortalSummary;
        Description = description;
        RequiresRestart = requiresRestart;
    }

    public string Key { get; }

    public T Value { get; }

    object? IConfigurationValue.Value => Value;

    public string? Description { get; }

    public bool ShowInPortalSummary { get; }

    public bool RequiresRestart { get; }

    /// <summary>
    /// Exact type test: only T equal to SensitiveString counts; any other T, derived types
    /// included, is not sensitive.
    /// </summary>
    public bool IsSensitive => typeof(T) == typeof(SensitiveString);
}
