using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Approvals;

/// <summary>
/// Holds the id of a approval as a string, compared without regard to case.
/// </summary>
public class ApprovalId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ApprovalId(string value) : base(value)
    {
    }
}

public static class ApprovalIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ApprovalId? ToApprovalId(this string? value) => value == null ? null : new ApprovalId(value);
}
