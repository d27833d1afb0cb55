using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

/// <summary>
/// Holds the id of a runbook process as a string, compared without regard to case.
/// </summary>
public class RunbookProcessId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public RunbookProcessId(string value) : base(value)
    {
    }
}

public static class RunbookProcessIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RunbookProcessId? ToRunbookProcessId(this string? value) => value == null ? null : new RunbookProcessId(value);
}
