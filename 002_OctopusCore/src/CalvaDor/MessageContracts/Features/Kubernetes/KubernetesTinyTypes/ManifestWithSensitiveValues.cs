using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

/// <summary>
/// Holds a Kubernetes manifest as applied, sensitive values still in it, so it is never shown or logged as
/// it stands; compared exactly.
/// </summary>
public class ManifestWithSensitiveValues : CaseSensitiveStringTinyType
{
    public ManifestWithSensitiveValues(string value) : base(value)
    {
    }
}

public static class ManifestWithSensitiveValuesExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ManifestWithSensitiveValues? ToManifestWithSensitiveValues(this string? value) => value == null ? null : new ManifestWithSensitiveValues(value);
}
