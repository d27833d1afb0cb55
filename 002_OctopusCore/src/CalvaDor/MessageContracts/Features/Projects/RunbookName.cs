using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds a runbook name as a string, compared without regard to case.
/// </summary>
public class RunbookName : CaseInsensitiveStringTinyType
{
    public RunbookName(string value) : base(value)
    {
    }
}

public static class RunbookNameExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RunbookName? ToRunbookName(this string? value) => value == null ? null : new RunbookName(value);
}
