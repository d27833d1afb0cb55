using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// Holds the id of a support link publishing signing key as a string, compared without regard to case.
/// </summary>
public class SupportLinkPublishingSigningKeyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public SupportLinkPublishingSigningKeyId(string value) : base(value)
    {
    }
}

public static class SupportLinkPublishingSigningKeyIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static SupportLinkPublishingSigningKeyId? ToSupportLinkPublishingSigningKeyId(this string? value) => value == null ? null : new SupportLinkPublishingSigningKeyId(value);
}
