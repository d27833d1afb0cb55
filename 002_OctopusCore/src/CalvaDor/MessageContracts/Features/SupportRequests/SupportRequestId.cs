using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// Holds the id of a support request as a string, compared without regard to case.
/// </summary>
public class SupportRequestId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public SupportRequestId(string value) : base(value)
    {
    }
}

public static class SupportRequestIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static SupportRequestId? ToSupportRequestId(this string? value) => value == null ? null : new SupportRequestId(value);
}
