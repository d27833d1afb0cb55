using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a process execution as a string, compared without regard to case.
/// </summary>
public class ProcessExecutionId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ProcessExecutionId(string value) : base(value)
    {
    }
}

public static class ProcessExecutionIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProcessExecutionId? ToProcessExecutionId(this string? value) => value == null ? null : new ProcessExecutionId(value);
}
