using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Holds the id of a release as a string, compared without regard to case.
/// </summary>
public class ReleaseId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ReleaseId(string value) : base(value)
    {
    }
}

public static class ReleaseIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ReleaseId? ToReleaseId(this string? value) => value == null ? null : new ReleaseId(value);
}
