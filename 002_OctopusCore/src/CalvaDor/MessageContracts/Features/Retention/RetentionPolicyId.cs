using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Retention;

/// <summary>
/// Holds the id of a retention policy as a string, compared without regard to case.
/// </summary>
public class RetentionPolicyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public RetentionPolicyId(string value) : base(value)
    {
    }
}

public static class RetentionPolicyIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RetentionPolicyId? ToRetentionPolicyId(this string? value) => value == null ? null : new RetentionPolicyId(value);
}
