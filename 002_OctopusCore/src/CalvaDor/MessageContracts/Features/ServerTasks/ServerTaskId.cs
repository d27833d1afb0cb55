using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a server task as a string, compared without regard to case.
/// </summary>
public class ServerTaskId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ServerTaskId(string value) : base(value)
    {
    }
}

public static class ServerTaskIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ServerTaskId? ToServerTaskId(this string? value) => value == null ? null : new ServerTaskId(value);
}
