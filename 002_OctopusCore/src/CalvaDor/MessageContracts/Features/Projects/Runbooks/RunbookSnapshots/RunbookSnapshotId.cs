using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// Holds the id of a runbook snapshot as a string, compared without regard to case.
/// </summary>
public class RunbookSnapshotId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public RunbookSnapshotId(string value) : base(value)
    {
    }
}

public static class RunbookSnapshotIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RunbookSnapshotId? ToRunbookSnapshotId(this string? value) => value == null ? null : new RunbookSnapshotId(value);
}
