using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a external interruption as a string, compared without regard to case.
/// </summary>
public class ExternalInterruptionId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ExternalInterruptionId(string value) : base(value)
    {
    }
}

public static class ExternalInterruptionIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ExternalInterruptionId? ToExternalInterruptionId(this string? value) => value == null ? null : new ExternalInterruptionId(value);
}
