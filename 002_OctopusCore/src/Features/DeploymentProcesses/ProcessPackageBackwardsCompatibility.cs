using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DeploymentProcesses;

/// <summary>
/// Keeps a step's current package properties and their older NuGet-named twins in step, so clients
/// that read or send either name see the same value.
/// </summary>
public static class ProcessPackageBackwardsCompatibility
{
    /// <summary>
    /// A value under the current name is copied to the deprecated name; when only the deprecated
    /// name holds a value, it is copied to the current name. Neither set leaves both unset.
    /// </summary>
    public static void SyncDeprecatedProperties(IDictionary<string, PropertyValueResource> properties, string propertyName, string deprecatedPropertyName)
    {
        if (properties.TryGetValue(propertyName, out var current) && HasValue(current))
            properties[deprecatedPropertyName] = current;
        else if (properties.TryGetValue(deprecatedPropertyName, out var deprecated) && HasValue(deprecated))
            properties[propertyName] = deprecated;
    }

    static bool HasValue(PropertyValueResource? value)
        => value != null && (value.IsSensitive ? value.SensitiveValue != null : !string.IsNullOrEmpty(value.Value));
}
