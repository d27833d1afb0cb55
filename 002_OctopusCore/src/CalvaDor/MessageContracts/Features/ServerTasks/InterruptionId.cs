using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a interruption as a string, compared without regard to case.
/// </summary>
public class InterruptionId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public InterruptionId(string value) : base(value)
    {
    }
}

public static class InterruptionIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static InterruptionId? ToInterruptionId(this string? value) => value == null ? null : new InterruptionId(value);
}
