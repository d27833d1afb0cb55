using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Holds the id of a runbook as a string, compared without regard to case.
/// </summary>
public class RunbookId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public RunbookId(string value) : base(value)
    {
    }
}

public static class RunbookIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RunbookId? ToRunbookId(this string? value) => value == null ? null : new RunbookId(value);
}
