using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

/// <summary>
/// Holds a Kubernetes JSON patch as applied, sensitive values still in it, so it is never shown or logged as
/// it stands; compared exactly.
/// </summary>
public class JsonPatchWithSensitiveValues : CaseSensitiveStringTinyType
{
    public JsonPatchWithSensitiveValues(string value) : base(value)
    {
    }
}

public static class JsonPatchWithSensitiveValuesExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static JsonPatchWithSensitiveValues? ToJsonPatchWithSensitiveValues(this string? value) => value == null ? null : new JsonPatchWithSensitiveValues(value);
}
