using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.ExecutionsV2;

/// <summary>
/// Holds the id of a task log state as a string, compared without regard to case.
/// </summary>
public class TaskLogStateId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TaskLogStateId(string value) : base(value)
    {
    }
}

public static class TaskLogStateIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TaskLogStateId? ToTaskLogStateId(this string? value) => value == null ? null : new TaskLogStateId(value);
}
