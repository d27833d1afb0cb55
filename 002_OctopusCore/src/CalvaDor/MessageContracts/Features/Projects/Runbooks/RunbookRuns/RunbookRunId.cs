using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Holds the id of a runbook run as a string, compared without regard to case.
/// </summary>
public class RunbookRunId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public RunbookRunId(string value) : base(value)
    {
    }
}

public static class RunbookRunIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RunbookRunId? ToRunbookRunId(this string? value) => value == null ? null : new RunbookRunId(value);
}
