using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Diagnostics;

/// <summary>
/// Holds the id of a correlation as a string, compared without regard to case.
/// </summary>
public class CorrelationId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public CorrelationId(string value) : base(value)
    {
    }
}

public static class CorrelationIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static CorrelationId? ToCorrelationId(this string? value) => value == null ? null : new CorrelationId(value);
}
