using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// Holds the id of a manifest as a string, compared without regard to case.
/// </summary>
public class ManifestId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ManifestId(string value) : base(value)
    {
    }
}

public static class ManifestIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ManifestId? ToManifestId(this string? value) => value == null ? null : new ManifestId(value);
}
