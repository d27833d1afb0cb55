using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// Holds the id of a json patch as a string, compared without regard to case.
/// </summary>
public class JsonPatchId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public JsonPatchId(string value) : base(value)
    {
    }
}

public static class JsonPatchIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static JsonPatchId? ToJsonPatchId(this string? value) => value == null ? null : new JsonPatchId(value);
}
